/*
 * Flattens a Windows Update Agent update and its bundled updates, depth first, into a list of
 * relay nodes, then turns that list into an order-independent fingerprint. The walk stops at depth
 * above 4, 64 nodes, 64 children, a repeated key, or an undownloaded update with no files or
 * children; each child and collection passes to Release in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace DriverBox {
	internal static partial class WindowsUpdates {
		private static void CollectRelayNodes(dynamic update, List<RelayNode> nodes, int depth) {
			if (depth > 4 || nodes.Count >= 64) throw new WuaRelay.UnavailableException("Слишком сложный пакет WUA.");
			RelayNode node = DescribeRelayNode(update);
			if (nodes.Any(n => n.Key == node.Key)) throw new WuaRelay.UnavailableException("Повторяющийся узел WUA.");
			nodes.Add(node);
			dynamic children = update.BundledUpdates;
			try {
				int childCount = (int)children.Count;
				if (childCount > 64) throw new WuaRelay.UnavailableException("Слишком много компонентов WUA.");
				// Only an empty leaf is checked; containers get their files from children.
				if (node.Files.Count == 0 && (int)children.Count == 0) {
					if (!(bool)update.IsDownloaded) throw new WuaRelay.UnavailableException("WUA не предоставил полный CAB для этого пакета.");
				}
				for (int i = 0; i < (int)children.Count; i++) {
					dynamic child = children.Item(i);
					try { CollectRelayNodes(child, nodes, depth + 1); }
					finally { Release(child); }
				}
			} finally { Release(children); }
		}
		/// <summary>
		/// Ordinal key sorting makes the text independent of walk order; each node's files keep
		/// their stored order.
		/// </summary>
		internal static string RelayFingerprint(List<RelayNode> nodes) {
			return string.Join("\n", nodes.OrderBy(n => n.Key, StringComparer.Ordinal).Select(n => n.Key + ":" + string.Join("|", n.Files)));
		}
	}
}
