/*
 * Turns a Windows Update Agent update into a RelayNode holding its id, revision and full-file
 * download addresses, throwing UnavailableException when the update fails Safe, its terms are not
 * accepted or any value is unusable. The identity, the download-contents collection and each
 * content item are passed to Release in finally blocks, even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DriverBox
{
    internal static partial class WindowsUpdates
    {
        private static RelayNode DescribeRelayNode(dynamic update)
        {
            Guid guid;
            if (!Safe(update))
                throw new WuaRelay.UnavailableException("Обновление не является безопасным драйвером.");
            if (!(bool)update.EulaAccepted)
                throw new WuaRelay.UnavailableException("Условия пакета не приняты пользователем.");
            dynamic identity = update.Identity;
            RelayNode relayNode = new RelayNode();
            try
            {
                // UpdateID must parse as a GUID; storing it in "D" form gives one canonical
                // 36-character hyphenated text whatever form WUA returned.
                if (!Guid.TryParse(Convert.ToString(identity.UpdateID), out guid))
                    throw new WuaRelay.UnavailableException("WUA не предоставил идентификатор пакета.");
                relayNode.Id = guid.ToString("D");
                relayNode.Revision = (int)identity.RevisionNumber;
                if (relayNode.Revision < 0)
                    throw new WuaRelay.UnavailableException("Неверная ревизия WUA.");
            }
            finally
            {
                Release(identity);
            }

            dynamic downloadContents = update.DownloadContents;
            try
            {
                // The count is checked before delta files are skipped, so 65 entries fail even if
                // only a few are full files.
                if ((int)downloadContents.Count > 64)
                    throw new WuaRelay.UnavailableException("Слишком много файлов WUA.");
                for (int index = 0; index < (int)downloadContents.Count; ++index)
                {
                    dynamic content = downloadContents.Item(index);
                    try
                    {
                        if ((bool)content.IsDeltaCompressedContent)
                            continue;
                        string url;
                        try
                        {
                            // Only an IOException from NormalizeUrl becomes UnavailableException;
                            // other exceptions propagate unchanged.
                            url = WuaRelay.NormalizeUrl(Convert.ToString(content.DownloadUrl));
                        }
                        catch (IOException)
                        {
                            throw new WuaRelay.UnavailableException("Формат или адрес полного пакета WUA пока не поддерживается.");
                        }

                        // The comparison is ordinal, so addresses differing only in letter case
                        // are both kept.
                        if (!relayNode.Files.Contains(url, StringComparer.Ordinal))
                            relayNode.Files.Add(url);
                    }
                    finally
                    {
                        Release(content);
                    }
                }
            }
            finally
            {
                Release(downloadContents);
            }

            // Ordinal sorting makes the list order independent of the order WUA enumerates
            // contents.
            relayNode.Files.Sort(StringComparer.Ordinal);
            return relayNode;
        }
    }
}
