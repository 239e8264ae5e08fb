/*
 * Processes the archive records one at a time. Each record is validated and skipped if disabled.
 * It is then downloaded and unpacked, unless Imported already finds an unpacked folder, and
 * indexed together with INF packages inside any CAB files under that folder. A failure in one
 * archive is added to the result's Errors and the loop moves on. Cancellation stops the loop and
 * sets Cancelled, and archives finished before it still count in Completed. An archive's download
 * cache is cleared only after its indexing succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
namespace DriverBox
{
    static class NetworkPreparation
    {
        /// <summary>
        /// Same path as DownloadArchives, with only the default catalog record.
        /// </summary>
        public static DirectNetwork.Result Download(CancellationToken cancellation, Action<string, long, long> progress, Action<string> log)
            => DownloadArchives(new[] { DriverArchiveCatalog.DefaultWifi() }, cancellation, progress, log);
        public static DirectNetwork.Result DownloadArchives(IList<DriverArchiveRecord> archives, CancellationToken cancellation, Action<string, long, long> progress, Action<string> log)
        {
            var result = new DirectNetwork.Result();
            foreach (var archive in archives)   // неисправная строка не обрывает остальные загрузки
            {
                // Cancellation is checked before each archive, so archives that already finished
                // keep their count.
                if (cancellation.IsCancellationRequested) { result.Cancelled = true; break; }
                try
                {
                    // Validate runs before the Enabled check, so a malformed record ends up in
                    // Errors even when it is disabled.
                    DriverArchiveCatalog.Validate(archive);
                    if (!archive.Enabled) continue;
                    string root = DriverArchiveExtractor.Imported(archive, Paths.DriverDir);
                    if (root == null)
                    {
                        Directory.CreateDirectory(Paths.DriverDir);
                        string downloads = Path.Combine(Paths.AppDir, "data", "driver-downloads");
                        log?.Invoke(archive.Name + ": Загрузка архива; при наличии резервной копии используется сервер DriverBox. Установка не запускается.");
                        string file = YandexWifiDownload.FetchArchive(archive, downloads, cancellation, progress, log);
                        root = DriverArchiveExtractor.Extract(archive, file, Paths.DriverDir, cancellation, progress);
                    }
                    else log?.Invoke(archive.Name + ": архив уже распакован; повторная загрузка не нужна.");
                    // Whether the folder was just extracted or reused, cancellation is checked
                    // once more before indexing starts.
                    cancellation.ThrowIfCancellationRequested();
                    progress?.Invoke("Индексация · " + archive.Name, 0, 0);
                    var packages = Catalog.RegisterFolder(root, log);
                    var nested = new List<InfPackage>();
                    foreach (var file in DriverTree.Scan(root).Files)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (Path.GetExtension(file).Equals(".cab", StringComparison.OrdinalIgnoreCase))
                        {
                            progress?.Invoke("Индексация CAB · " + Path.GetFileName(file), 0, 0);
                            nested.AddRange(ArchiveImport.ReadInfsFromCab(file, log));
                        }
                    }
                    if (nested.Count > 0) Catalog.RegisterCabs(nested);
                    // An archive that yields no INF at all, neither at the top level nor inside a
                    // CAB, counts as an error, not a completion.
                    if (packages.Count + nested.Count == 0) throw new IOException("В архиве не найдено подходящих INF. Для вложенных архивов выполните «Обновить базу».");
                    // Imported is queried again here, so the cleanup receives whether the unpacked
                    // folder is now found for this archive.
                    DriverCacheCleanup.RemoveImported(Path.Combine(Paths.AppDir, "data", "driver-downloads"), archive.Sha256, archive.Extension, DriverArchiveExtractor.Imported(archive, Paths.DriverDir) != null, log); // removed only after successful registration
                    result.Completed++;
                    log?.Invoke(archive.Name + ": распакован и добавлен в индекс. Подпись и совместимость проверяются Windows перед установкой.");
                }
                catch (OperationCanceledException) { result.Cancelled = true; break; }
                catch (Exception ex) { result.Errors.Add(archive.Name + ": " + ex.Message); log?.Invoke("Архив пропущен: " + archive.Name + " · " + ex.Message); }
            }
            // A cancel that arrives after the last archive has been handled still marks the result
            // as cancelled.
            result.Cancelled |= cancellation.IsCancellationRequested; return result;
        }
    }
}
