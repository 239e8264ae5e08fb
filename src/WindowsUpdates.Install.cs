/*
 * Re-finds one driver update by its ID through the Windows Update Agent COM objects, checks it,
 * gets licence consent, downloads it and installs it, returning an InstallResult. Every COM object
 * is held in a dynamic local declared before the try, so the single finally can release all of
 * them on any exit path. When a download failure is accepted by IsDownloadTransportFailure, the
 * agent's own job is first cancelled and drained, and then PrepareRelayPayload is tried. Install
 * runs only after that. Restarting the machine is left to the caller, which only receives the
 * Reboot flag.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DriverBox
{
    internal static partial class WindowsUpdates
    {
        // повторно проверяет updateId в WUA и устанавливает только этот драйвер; перезагрузку выполняет вызывающий код
        public static InstallResult Install(string updateId, Func<string, bool> acceptEula, Action<string, int> progress)
        {
            Guid id;
            // Parsing to a Guid before the ID is joined into the search criteria means only a
            // canonical GUID string reaches the query text, so quotes or extra clauses in updateId
            // cannot change it.
            if (!Guid.TryParse(updateId, out id)) throw new IOException("Неверный идентификатор Windows Update.");

            // These start as null outside the try so the finally can release whichever objects
            // were actually created.
            dynamic session = null, searcher = null, result = null, update = null, updates = null, downloader = null, installer = null;
            dynamic search = null, download = null, install = null;
            dynamic selected = null, operation = null, updateResult = null;
            // Stays false until installation starts and is passed to IsDownloadTransportFailure by
            // the outer filter, so the same exception may be classified differently before and
            // after that point.
            bool installationStarted = false;
            try
            {
                session = Create("Microsoft.Update.Session");
                session.ClientApplicationID = "DriverBox Beta";
                searcher = session.CreateUpdateSearcher();
                // The criteria allow only an uninstalled, visible driver update with exactly this
                // ID, so a match shows the update still applies now and not just when it was first
                // listed.
                search = searcher.BeginSearch("IsInstalled=0 and IsHidden=0 and Type='Driver' and UpdateID='" + id + "'", new WuaCallback(), null);
                Await(search, 1.5);
                result = searcher.EndSearch(search);
                Release(search);
                search = null;
                // ResultCode 2 is the value this method treats as success, as the Ok flag at the
                // end shows; any other value stops the method before the update is touched.
                if ((int)result.ResultCode != 2) throw new IOException("Windows Update не завершил повторную проверку применимости.");
                updates = result.Updates;
                // Zero means the update no longer matches the criteria; more than one is rejected
                // as well.
                if ((int)updates.Count != 1) throw new IOException("Обновление больше не применимо к этому компьютеру.");

                update = updates.Item(0);
                if (!Safe(update)) throw new IOException("Firmware/BIOS или неизвестный тип обновления исключён.");

                // Without an acceptEula delegate, an unaccepted licence always ends with Code -3
                // rather than an exception, and nothing is downloaded.
                if (!update.EulaAccepted)
                {
                    if (acceptEula != null && acceptEula(Convert.ToString(update.EulaText)))
                        update.AcceptEula();
                    else return new InstallResult { Ok = false, Code = -3, Output = "Пользователь не принял условия драйвера." };
                }

                // The downloader and the installer share this one-item collection, so both act on
                // the same single update.
                selected = Create("Microsoft.Update.UpdateColl");
                selected.Add(update);
                downloader = session.CreateUpdateDownloader();
                downloader.Updates = selected;
                // When the payload is already cached, both download paths are skipped and
                // installation starts directly.
                if (!update.IsDownloaded)
                {
                    try
                    {
                        // Throwing here skips the agent's download and goes straight to the
                        // fallback, provided IsDownloadTransportFailure accepts a
                        // TimeoutException.
                        if (DownloadConnectivity.MicrosoftUnavailable("https://download.windowsupdate.com/"))
                            throw new TimeoutException("Microsoft не ответил на ping при запуске; проверяю разрешённый резерв WUA.");
                        download = downloader.BeginDownload(new WuaCallback(), new WuaCallback(), null);
                        AwaitDownload(download, progress);
                        operation = downloader.EndDownload(download);
                        Release(download);
                        download = null;
                        updateResult = operation.GetUpdateResult(0);
                        // Both the per-update result and IsDownloaded are checked, because a
                        // reported success without a cached payload would leave nothing to
                        // install. The thrown COMException carries the agent's HRESULT.
                        if ((int)updateResult.ResultCode != 2 || !update.IsDownloaded)
                            throw new COMException("Windows Update: ошибка загрузки " + updateResult.HResult, (int)updateResult.HResult);
                        Release(updateResult);
                        updateResult = null;
                        Release(operation);
                        operation = null;
                    }
                    catch (Exception firstDownload) when (IsDownloadTransportFailure(firstDownload, false))
                    {
                        // download is non-null only if the agent's job was started but not ended,
                        // for example when AwaitDownload threw.
                        if (download != null)
                        {
                            if (!download.IsCompleted) download.RequestAbort();
                            // Polls every 200 ms, for at most 20 seconds, until the aborted job
                            // reports completion.
                            for (System.Diagnostics.Stopwatch w = System.Diagnostics.Stopwatch.StartNew(); !download.IsCompleted && w.Elapsed < TimeSpan.FromSeconds(20); )
                                System.Threading.Thread.Sleep(200);
                            // The fallback is refused while the agent might still be writing its
                            // cache.
                            if (!download.IsCompleted)
                                throw new IOException("WUA не остановил загрузку. Резерв отложен, чтобы не повредить кэш.", firstDownload);
                            dynamic report = null;
                            try
                            {
                                try
                                {
                                    // Ending an aborted job may either return a report or throw.
                                    // Both branches accept zero, the two listed codes and
                                    // transport failures, and turn any other code into an
                                    // IOException.
                                    report = downloader.EndDownload(download);
                                    dynamic cancelResult = report.GetUpdateResult(0);
                                    try
                                    {
                                        int cancelCode = (int)cancelResult.HResult;
                                        if (cancelCode != 0 && cancelCode != unchecked((int)0x8024000B) && cancelCode != unchecked((int)0x80004004) && !IsDownloadTransportFailure(new COMException("WUA", cancelCode), false))
                                            throw new IOException("WUA остановил загрузку с ошибкой проверки или доступа: 0x" + cancelCode.ToString("X8"));
                                    }
                                    finally
                                    {
                                        Release(cancelResult);
                                    }
                                }
                                catch (COMException cancelled)
                                {
                                    if (cancelled.ErrorCode != unchecked((int)0x8024000B) && cancelled.ErrorCode != unchecked((int)0x80004004) && !IsDownloadTransportFailure(cancelled, false))
                                        throw new IOException("WUA не завершил загрузку безопасно.", cancelled);
                                }
                            }
                            finally
                            {
                                if (report != null) Release(report);
                                Release(download);
                                download = null;
                            }
                        }
                        // These are set to null here so the finally does not release them a second
                        // time.
                        Release(updateResult);
                        updateResult = null;
                        Release(operation);
                        operation = null;
                        Release(downloader);
                        downloader = null;
                        // The agent's job may have finished despite the exception, so the fallback
                        // runs only if the payload is still missing.
                        if (!update.IsDownloaded)
                        {
                            // When the fallback is unavailable, the reason goes to progress and
                            // the first failure is rethrown wrapped, so the caller sees the
                            // original transport error.
                            try { PrepareRelayPayload(update, progress); }
                            catch (WuaRelay.UnavailableException relay) { if (progress != null) progress("Резерв WUA недоступен: " + relay.Message, 0); throw new DownloadTransportException(firstDownload); }
                        }
                    }
                }

                installer = session.CreateUpdateInstaller();
                installer.Updates = selected;
                // With source prompts off, installation cannot pause to ask for media.
                installer.AllowSourcePrompts = false;
                // Set before installation so that failures from here on are classified with the
                // install-phase flag.
                installationStarted = true;
                install = installer.BeginInstall(new WuaCallback(), new WuaCallback(), null);
                // The delegate checks progress for null itself, so Await is always given a
                // non-null callback.
                Await(install, 30, new Action<int>(delegate (int p) { if (progress != null) progress("Установка · Windows Update", p); }));
                operation = installer.EndInstall(install);
                updateResult = operation.GetUpdateResult(0);
                // Ok is true only for ResultCode 2. Code carries the raw HRESULT, and Reboot is
                // only reported, never acted on here.
                return new InstallResult { Ok = (int)updateResult.ResultCode == 2, Code = (int)updateResult.HResult, Reboot = (bool)operation.RebootRequired, Output = "Windows Update: " + updateResult.ResultCode + ", HRESULT " + updateResult.HResult };
            }
            catch (Exception ex) when (IsDownloadTransportFailure(ex, installationStarted))
            {
                // Wrapping gives callers one exception type for transport failures from any phase;
                // other exceptions pass through unchanged.
                throw new DownloadTransportException(ex);
            }
            finally
            {
                // Runs on success, on exceptions and on the early licence return, releasing
                // objects roughly in reverse order of creation, with the session last.
                Release(updateResult); Release(operation); Release(install); Release(download); Release(search); Release(installer); Release(downloader); Release(selected); Release(update); Release(updates); Release(result); Release(searcher); Release(session);
            }
        }
    }
}
