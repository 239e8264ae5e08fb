/*
 * Holds the per-section state record and the single operation runner. Run starts work on the
 * thread pool, locks the panel and posts the outcome back to the UI thread. The visibility hooks
 * trigger the first disk inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DriverBox
{
	/// <summary>
	/// The eight workbench sections; the names are the icon kinds InterfaceIcons.Draw knows.
	/// </summary>
	internal enum WorkbenchTool { Image, Format, Repair, Smart, Disk, Cpu, Memory, Gpu }
	internal sealed partial class ToolsPanel
	{
		/// <summary>
		/// One navigation entry with its page controls; Report holds the last SMART text and
		/// Journal the section's log lines.
		/// </summary>
		internal sealed class Section
		{
			public string Title, Report;
			public bool ExternalOnly;
			public WorkbenchTool Kind;
			public Panel Page;
			public WorkbenchStack Stack;
			public ToolTestView Result;
			public ComboBox Disks, Volumes;
			public Label Hint;
			public readonly System.Text.StringBuilder Journal = new System.Text.StringBuilder();
			public FlowLayoutPanel Actions;
			public FlowLayoutPanel Fields;
			public FlowLayoutPanel Targets;
			/// <summary>
			/// Gives shorter labels for some kinds in the narrow navigation column; the rest use
			/// Title.
			/// </summary>
			public string NavigationTitle { get { return Kind == WorkbenchTool.Memory ? "Память" : (Kind == WorkbenchTool.Smart ? "SMART" : (Kind == WorkbenchTool.Repair ? "Проверка / ремонт" : (Kind == WorkbenchTool.Format ? "FAT32" : Title))); } }
			public override string ToString() { return Title; }
		}
		private void Run(string name, Func<CancellationToken, string> work, bool allowCancel=true, Action completed=null, bool revealJournal=false, bool showResult=true, Action finished=null)
		{
			// Only one operation at a time: a call while busy here or globally returns silently.
			if (IsRunning || globallyBusy()) return;
			IsRunning=true; operationGeneration++; canCancel=allowCancel; stop=new CancellationTokenSource(); progress.Value=0; cancel.Enabled=allowCancel; state.Text=name; Availability(); busy(true); Log(name);
			// owner is captured so the outcome lands on the section that started the work.
			Section owner=current; var operationStop=stop; var token=operationStop.Token; if (showResult) { if (owner!=null && owner.Result!=null) owner.Result.Begin(name); }
			Task.Run(()=>work(token)).ContinueWith(t=>UI(()=>
			{
				try
				{
					// Task.Run gets no token, so a cancelled worker ends as a faulted task whose
					// base exception is OperationCanceledException; both checks are needed.
					Exception e=t.IsFaulted?t.Exception.GetBaseException():null;
					if (t.IsCanceled || e is OperationCanceledException) { Log("Операция остановлена."); state.Text="Остановлено"; if (showResult) { if (owner!=null && owner.Result!=null) owner.Result.Stop(); } }
					else if (e!=null) { Log("Ошибка: "+e.Message); state.Text="Проверка не завершена"; if (showResult) { if (owner!=null && owner.Result!=null) owner.Result.Fail(e.Message); } }
					else { Log(t.Result); state.Text="Готово"; progress.Value=100; if (showResult) { if (owner!=null && owner.Result!=null) owner.Result.Complete(owner.Title, t.Result); } }
				}
				finally
				{
					operationStop.Dispose();
					// stop is cleared only if it still refers to this operation's token source.
					if (object.ReferenceEquals(stop,operationStop)) stop=null;
					IsRunning=false; canCancel=false; cancel.Enabled=false; Availability(); busy(false);
					if (revealJournal) ToggleJournal(true);
				}
				// completed and finished run after the busy state is cleared, so they can show
				// dialogs or start another Run. completed runs only on success; finished always
				// runs.
				try { if (t.Status==TaskStatus.RanToCompletion && completed!=null) completed(); }
				catch (Exception e) { Log("Ошибка следующего шага: "+e.Message); state.Text="Следующий шаг не выполнен"; if (owner!=null && owner.Result!=null) owner.Result.Fail(e.Message); }
				finally { try { if (finished!=null) finished(); } catch (Exception e) { Log("Ошибка завершения: "+e.Message); if (owner!=null && owner.Result!=null) owner.Result.Fail(e.Message); } }
			}));
		}
		/// <summary>
		/// The bar value is clamped to 0..100, and reports from an earlier operation are dropped by
		/// generation.
		/// </summary>
		private void Percent(int n) { int generation=operationGeneration; Section owner=current; UI(()=>{ if (!IsRunning || generation!=operationGeneration) return; progress.Value=Math.Max(0,Math.Min(100,n)); if (owner!=null && owner.Result!=null) owner.Result.ReportProgress(n); }); }
		protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (Visible) BeginInvoke(new Action(EnsureInventory)); }
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Visible && IsHandleCreated) BeginInvoke(new Action(() =>
			{
				if (IsDisposed) return;
				FitNavigation();
				EnsureInventory();
			}));
		}
		/// <summary>
		/// Loads disks automatically once, only when a section is shown and nothing is running.
		/// </summary>
		private void EnsureInventory() { if (!IsDisposed && current!=null && !inventoryLoaded && !IsRunning && !globallyBusy()) RefreshDisks(); }
	}
}
