/*
 * Builds the tools panel: a navigation list of sections, each with its own page, target selectors,
 * numeric fields, action buttons, result view and text journal. Every button is created through
 * ActionButton, which registers an enable condition in guards; Availability re-evaluates all of
 * them whenever the selection, the inventory or the running state changes. Long work goes through
 * Run in another part of this class. Progress callbacks arrive on worker threads and are posted
 * back with UI, then dropped if operationGeneration has moved on. Disk and volume selectors are
 * refilled by ApplyInventory after RefreshDisks reads the inventory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DriverBox
{
// Состояние и действия панели «Инструменты».
internal sealed partial class ToolsPanel : UserControl
	{
		/// <summary>
		/// Owner-drawn with fixed rows. DrawItem paints each entry from the matching index in
		/// sections, so items and sections must be added in the same order.
		/// </summary>
		private readonly ListBox navigation = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 30 };
		private readonly ToolTip tips = new ToolTip { AutoPopDelay = 15000 };
		/// <summary>
		/// Queried before any action or automatic refresh starts; while it returns true, button
		/// clicks do nothing and refreshes are skipped.
		/// </summary>
		private readonly Func<bool> globallyBusy;
		private readonly Label heading = new Label { AutoSize = true };
		private readonly Panel pages = new Panel { Dock = DockStyle.Fill };
		private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill, Visible = false };
		private readonly ProgressBar progress = new WorkbenchProgress { Dock = DockStyle.Fill, Visible = false };
		private readonly Label state = new Label { AutoSize = true, Text = "Готово" };
		private readonly WorkbenchButton cancel = new WorkbenchButton { Text = "Стоп", Enabled = false };
		private readonly WorkbenchButton journal = new WorkbenchButton { Text = "Журнал" };
		/// <summary>
		/// Called with true when Run starts an operation and with false when it ends.
		/// </summary>
		private readonly Action<bool> busy;
		private readonly TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
		private readonly List<Section> sections = new List<Section>();
		/// <summary>
		/// Maps each action button to its enable condition; Availability sets Enabled to "not
		/// running and guard returns true" for every entry.
		/// </summary>
		private readonly Dictionary<Button, Func<bool>> guards = new Dictionary<Button, Func<bool>>();
		private readonly NumericUpDown seconds = new SurfaceNumber { Minimum = 5, Maximum = 300, Value = 30 };
		/// <summary>
		/// The default leaves one logical processor free, so 8 processors give 7 threads; with a
		/// single processor Math.Max keeps it at 1.
		/// </summary>
		private readonly NumericUpDown threads = new SurfaceNumber { Minimum = 1, Maximum = Environment.ProcessorCount, Value = Math.Max(1, Environment.ProcessorCount - 1) };
		private readonly NumericUpDown megabytes = new SurfaceNumber { Minimum = 64, Maximum = 4096, Increment = 64, Value = 512 };
		/// <summary>
		/// The 16 MiB step matches the check in RunMemory, which refuses amounts not divisible by
		/// 16.
		/// </summary>
		private readonly NumericUpDown ramMegabytes = new SurfaceNumber { Minimum = 16, Maximum = 1048576, Increment = 16, Value = 512 };
		private readonly NumericUpDown ramSeconds = new SurfaceNumber { Minimum = 5, Maximum = 600, Value = 30 };
		private readonly Label ramInfo = new Label { AutoSize = true, ForeColor = Ui.DialogMute };
		private readonly ComboBox gpuAdapters = TargetSelector();
		private readonly ComboBox gpuApi = TargetSelector();
		private readonly NumericUpDown gpuSeconds = new SurfaceNumber { Minimum = 5, Maximum = 300, Value = 30 };
		private readonly Label gpuInfo = new Label { AutoSize = true, ForeColor = Ui.DialogMute, Text = "Вычислительный тест" };
		/// <summary>
		/// The last inventory applied by ApplyInventory; volumes are tied to disks through
		/// DiskNumber.
		/// </summary>
		private List<DiskTools.Disk> knownDisks = new List<DiskTools.Disk>();
		private List<DiskTools.Volume> knownVolumes = new List<DiskTools.Volume>();
		private readonly Label formatNotice = new Label { AutoSize = true, ForeColor = Ui.DialogMute, Visible = false };
		private WorkbenchButton refreshButton;
		private Section memorySection;
		private Section gpuSection;
		/// <summary>
		/// Set when RefreshGpu finishes and cleared when the API changes, so the GPU page reloads
		/// adapters on its next visit.
		/// </summary>
		private bool gpuInventoryLoaded;
		/// <summary>
		/// Token source of the running operation, created by Run and signalled by the Stop button;
		/// null when idle.
		/// </summary>
		private System.Threading.CancellationTokenSource stop;
		private bool canCancel;
		private bool showJournal;
		/// <summary>
		/// Set after the first successful RefreshDisks, so EnsureInventory loads disks
		/// automatically only once.
		/// </summary>
		private bool inventoryLoaded;
		private Section current;
		private Section formatSection;
		/// <summary>
		/// Incremented by every Run. Progress callbacks capture it and skip their update when it
		/// has changed, so a late report from a finished operation cannot move the bars of the next
		/// one.
		/// </summary>
		private int operationGeneration;
		private TableLayoutPanel body;
		private TableLayoutPanel header;
		private FlowLayoutPanel headerActions;
		/// <summary>
		/// Read from the registry once by UpdateDeviceCard; a failed read leaves an empty model,
		/// which is not null, so the read is not retried.
		/// </summary>
		private string cpuModel;
		private string cpuVendor;
		private string cpuClock;
		public bool IsRunning { get; private set; }
		public ToolsPanel(Color background, Color foreground, Color accent, Action<bool> busy, Func<bool> globallyBusy)
		{
			this.busy = busy;
			this.globallyBusy = globallyBusy;
			BackColor = background; ForeColor = foreground; Padding = new Padding(8);
			output.BackColor = Ui.ListBack; output.ForeColor = Ui.ListFore; output.Font = new Font("Consolas", 9F);
			navigation.BackColor = background; navigation.ForeColor = foreground;
			// Five rows: header, section body, journal, operation bar and progress. Rows 2 and 4
			// are absolute with zero height until something sets them; ToggleJournal sizes row 2.
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Absolute));
			header = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 6) };
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			heading.Text = "Инструменты";
			heading.AutoSize = false;
			heading.AutoEllipsis = true;
			heading.Height = Math.Max(28, Font.Height + 10);
			heading.Width = 160;
			heading.TextAlign = ContentAlignment.MiddleLeft;
			heading.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
			heading.ForeColor = foreground;
			heading.Margin = new Padding(0, 0, 12, 0);
			header.Controls.Add(heading, 0, 0);
			headerActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
			refreshButton = ActionButton("Обновить диски", RefreshDisks);
			refreshButton.Visible = false;
			header.Controls.Add(headerActions, 1, 0);
			header.SizeChanged += delegate { FitHeader(); };
			root.Controls.Add(header, 0, 0);
			body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
			body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			body.Controls.Add(navigation, 0, 0); body.Controls.Add(pages, 1, 0); root.Controls.Add(body, 0, 1); root.Controls.Add(output, 0, 2);
			var operation = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 6, 0, 4) };
			operation.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); operation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); operation.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			cancel.Danger = true;
			state.AutoSize = false;
			state.AutoEllipsis = true;
			state.TextAlign = ContentAlignment.MiddleLeft;
			state.Dock = DockStyle.Fill;
			state.Margin = new Padding(10, 0, 8, 0);
			operation.Controls.Add(cancel, 0, 0); operation.Controls.Add(state, 1, 0); operation.Controls.Add(journal, 2, 0); root.Controls.Add(operation, 0, 3); root.Controls.Add(progress, 0, 4);
			Controls.Add(root);
			journal.Click += delegate { ToggleJournal(!showJournal); };
			// While the journal is open, a resize calls ToggleJournal(true) again to recompute its
			// height; header and navigation widths are refitted every time.
			root.SizeChanged += delegate { if (showJournal) ToggleJournal(true); FitHeader(); FitNavigation(); };
			// Only operations started with allowCancel react. Cancelling just signals the token,
			// and Run reports the stop once the worker actually ends.
			cancel.Click += delegate { if (canCancel) { if (stop != null) stop.Cancel(); Log("Запрошена остановка текущей операции."); } };
			navigation.DrawItem += delegate(object s, DrawItemEventArgs e)
			{
				if (e.Index < 0) return;
				bool selected = (e.State & DrawItemState.Selected) != 0;
				// A background brightness below 0.45 counts as a dark theme and selects the dark
				// variant of the selection colours.
				bool dark = background.GetBrightness() < 0.45f;
				using (SolidBrush row = new SolidBrush(selected
					? (dark ? Color.FromArgb(53, 39, 23) : Color.FromArgb(255, 239, 218))
					: background)) { e.Graphics.FillRectangle(row, e.Bounds); }
				var kind = sections[e.Index].Kind;
				// A thin line above the Repair and CPU entries splits the list into groups: image
				// and format, then disk diagnostics, then hardware tests.
				if (kind == WorkbenchTool.Repair || kind == WorkbenchTool.Cpu)
				{
					using (Pen separator = new Pen(Ui.HeaderLine))
					{
						e.Graphics.DrawLine(separator, e.Bounds.Left + Px(8), e.Bounds.Top, e.Bounds.Right - Px(8), e.Bounds.Top);
					}
				}
				if (selected)
				{
					using (SolidBrush marker = new SolidBrush(accent))
					{
						// Draws a 3-px accent bar on the left of the selected row, inset 4 px at
						// the top and bottom; Math.Max keeps at least 1 px of height on very small
						// rows.
						e.Graphics.FillRectangle(marker, e.Bounds.X, e.Bounds.Y + Px(4), Px(3), Math.Max(1, e.Bounds.Height - Px(8)));
					}
				}
				// The 14-px icon is centred vertically 12 px from the left edge. Text starts at 36
				// px and stops 6 px before the right edge, where it ends with an ellipsis if too
				// long.
				Rectangle icon = new Rectangle(e.Bounds.Left + Px(12), e.Bounds.Top + (e.Bounds.Height - Px(14)) / 2, Px(14), Px(14));
				InterfaceIcons.Draw(e.Graphics, icon, selected ? accent : Ui.DialogMute, kind.ToString());
				Color color = selected ? (dark ? Color.FromArgb(255, 183, 105) : Color.FromArgb(146, 69, 7)) : foreground;
				TextRenderer.DrawText(e.Graphics, sections[e.Index].NavigationTitle, Font, new Rectangle(e.Bounds.X + Px(36), e.Bounds.Y, Math.Max(1, e.Bounds.Width - Px(42)), e.Bounds.Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
				e.DrawFocusRectangle();
			};
			navigation.MouseMove += delegate(object s, MouseEventArgs e)
			{
				// IndexFromPoint returns a negative value below the last item, so the range check
				// keeps the tooltip from indexing past sections.
				int index = navigation.IndexFromPoint(e.Location);
				if (index >= 0 && index < sections.Count)
				{
					tips.SetToolTip(navigation, sections[index].Title + (sections[index].ExternalOnly ? " · только внешние носители" : ""));
				}
			};
// Selection drives page switching. Availability disables the list while running, so the page
// cannot change under an operation.
navigation.SelectedIndexChanged += delegate { SelectSection(navigation.SelectedIndex); };

var diskImage = NewSection(WorkbenchTool.Image, "Запись образа", "Все данные на носителе будут стёрты.", true, false, true);
			Add(diskImage, "Записать образ…", delegate { WriteImage(diskImage); }, delegate { return CanWrite(diskImage); }, "Побайтовая запись. Обычный Windows ISO может не стать загрузочным.");

var format = NewSection(WorkbenchTool.Format, "Форматирование", "Все файлы носителя будут удалены.", true, false, true);
			formatSection = format;
			format.Stack.AddRow(formatNotice);
			// Needs an overwritable disk with exactly one known volume, because Format picks the
			// volume itself instead of letting the user choose.
			Add(format, "Форматировать FAT32…", delegate { Format(format); }, delegate { return CanWrite(format) && FormatVolume(format) != null; });

var repair = NewSection(WorkbenchTool.Repair, "Проверка и ремонт", null, true, true, false);
			// A check needs a volume that has a drive letter; the /f repair below additionally
			// refuses protected disks.
			Add(repair, "Проверить", delegate { Check(repair, false); }, delegate { return SelectedVolume(repair) != null && SelectedVolume(repair).Letter != null; }, "CHKDSK без исправления, в том числе системного тома.");
			Add(repair, "Исправить /f…", delegate { Check(repair, true); }, delegate { return SelectedDisk(repair) != null && !SelectedDisk(repair).Protected && SelectedVolume(repair) != null && SelectedVolume(repair).Letter != null; }, "Изменяет файловую систему. Для защищённых дисков недоступно.");

var smart = NewSection(WorkbenchTool.Smart, "SMART и здоровье", null, true, false, false);
			Add(smart, "Проверить SMART", delegate { ReadSmart(smart); }, delegate { return SelectedDisk(smart) != null; }, "Разовая проверка, только чтение.");
			// Report is filled by ReadSmart and cleared whenever the disk changes, so this button
			// is enabled only after a successful read for the selected disk.
			Add(smart, "Отчёт…", delegate { using (var report = SmartWindow(Disk(smart), smart.Report)) { report.ShowDialog(this); } }, delegate { return smart.Report != null; });

var diskSpeed = NewSection(WorkbenchTool.Disk, "Скорость диска", null, true, true, false);
			Field(diskSpeed, "Объём, МиБ", megabytes);
			Add(diskSpeed, "Чтение…", delegate { ReadBenchmark(diskSpeed); }, delegate { return SelectedVolume(diskSpeed) != null && SelectedVolume(diskSpeed).Letter != null; }, "Чтение существующего файла. Может использоваться кэш Windows.");
			Add(diskSpeed, "Запись + чтение…", delegate { Benchmark(diskSpeed); }, delegate { return SelectedVolume(diskSpeed) != null && SelectedVolume(diskSpeed).Letter != null; }, "Тест с отдельным временным файлом в выбранной папке.");

var cpu = NewSection(WorkbenchTool.Cpu, "Процессор", null, false, false, false);
			Field(cpu, "Секунды", seconds); Field(cpu, "Потоки", threads);
			// Field values are copied on the UI thread before Run, so the worker never reads the
			// controls.
			Add(cpu, "Стресс-тест", delegate { int duration = (int)seconds.Value, count = (int)threads.Value; Run("Тест CPU…", token => ToolBenchmarks.Cpu(duration, count, token, Percent, ReportBenchmark)); });
			memorySection = NewSection(WorkbenchTool.Memory, "Оперативная память", null, false, false, false);
			Field(memorySection, "Объём, МиБ", ramMegabytes);
			Field(memorySection, "Секунды", ramSeconds);
			tips.SetToolTip(ramMegabytes, "Память для проверки, МиБ. Часть ОЗУ остаётся Windows.");
			Add(memorySection, "Максимум доступной ОЗУ", delegate {
					// With less than 16 MiB free, only a message is shown. Otherwise the amount is
					// clamped to the control's maximum and the test starts at once.
					MemoryTest.Info memoryInfo = MemoryTest.ReadInfo(); if (memoryInfo.MaximumMiB < 16) { state.Text = "Недостаточно свободной памяти"; } else { ramMegabytes.Value = Math.Min(ramMegabytes.Maximum, (decimal)memoryInfo.MaximumMiB); RunMemory(); }
				});
			// A null guard means the button is enabled whenever nothing is running.
			Add(memorySection, "Проверить память", RunMemory, null, "Запись и чтение выделенной памяти с резервом для Windows. Возможен файл подкачки. Стоп освобождает тестовые блоки.");
			memorySection.Stack.AddRow(ramInfo);
			gpuSection = NewSection(WorkbenchTool.Gpu, "Видеокарта", null, false, false, false);
			gpuApi.Items.AddRange(new object[] { "DirectX 11", "Vulkan" });
			gpuApi.SelectedIndex = 0;
			InlineField(gpuSection, "API", gpuApi, false);
			// Adapters listed for one API are not valid for the other, so the list is reset to a
			// placeholder and reloaded immediately when nothing else is running.
			gpuApi.SelectedIndexChanged += delegate
			{
				gpuInventoryLoaded = false;
				gpuAdapters.Items.Clear();
				gpuAdapters.Items.Add("Обновите список видеокарт…");
				gpuAdapters.SelectedIndex = 0;
				gpuInfo.Text = "Вычислительный тест";
				if (!IsRunning && !globallyBusy()) RefreshGpu();
			};
			LabeledField(gpuSection, "Видеокарта", gpuAdapters);
			Field(gpuSection, "Секунды", gpuSeconds);
			tips.SetToolTip(gpuApi, "Вычислительный тест DirectX 11 или Vulkan.");
			gpuAdapters.Items.Add("Обновите список видеокарт…");
			gpuAdapters.SelectedIndex = 0;
			// Dedicated memory is shown in MiB, e.g. 4294967296 bytes becomes 4096 МиБ.
			// Availability runs again so the stress-test guard follows the new selection.
			gpuAdapters.SelectedIndexChanged += delegate { GpuTest.Adapter adapter = gpuAdapters.SelectedItem as GpuTest.Adapter; VulkanTest.Adapter vulkanItem = gpuAdapters.SelectedItem as VulkanTest.Adapter; tips.SetToolTip(gpuAdapters, vulkanItem != null ? vulkanItem.Name + "\nVulkan " + vulkanItem.Version : (adapter == null ? "Выберите поддерживаемую аппаратную видеокарту." : adapter.Name + "\nВыделенная видеопамять: " + (adapter.DedicatedBytes / 1048576).ToString() + " МиБ")); if (vulkanItem != null) gpuInfo.Text = "Vulkan " + vulkanItem.Version; Availability(); };
			Add(gpuSection, "Обновить", RefreshGpu);
			// Enables the test only when a real adapter object is selected, not one of the
			// placeholder strings.
			Add(gpuSection, "Стресс-тест", RunGpu, delegate { return gpuAdapters.SelectedItem is GpuTest.Adapter || gpuAdapters.SelectedItem is VulkanTest.Adapter; }, "Вычислительная нагрузка DirectX 11 или Vulkan. Возможен нагрев. Без разгона и изменения таймаутов Windows. Стоп прекращает новые задания. Остановка доступна кнопкой «Стоп».");
			gpuSection.Stack.AddRow(gpuInfo);
			// Result views are attached after all fields and buttons exist, because AttachResult
			// sizes the view from the stack's height.
			foreach (Section section in sections) AttachResult(section);
			// Any numeric change refreshes the device card of the visible section, which shows the
			// chosen duration, thread count or amount.
			foreach (NumericUpDown control in new NumericUpDown[] { seconds, threads, megabytes, ramMegabytes, ramSeconds, gpuSeconds }) control.ValueChanged += delegate { UpdateDeviceCard(current); };
			gpuAdapters.SelectedIndexChanged += delegate { UpdateDeviceCard(gpuSection); };
			gpuApi.SelectedIndexChanged += delegate { UpdateDeviceCard(gpuSection); };
			navigation.SizeChanged += delegate { FitNavigation(); };
			// Setting index 0 raises SelectedIndexChanged, so the first section is shown through
			// SelectSection before the constructor returns.
			navigation.SelectedIndex = 0;
			Availability();
		}
		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			// A font change can arrive before the constructor body has created body, so fitting is
			// skipped until then.
			if (navigation == null || body == null) return;
			FitNavigation();
			FitHeader();
		}
		/// <summary>
		/// Creates a hidden page and registers the section in sections and navigation in the same
		/// order. With disk set, it adds a disk selector (placeholder at index 0) and an icon-only
		/// refresh button; with volume also set, it adds a volume selector. external marks the
		/// section external-only and changes the placeholder texts.
		/// </summary>
		private Section NewSection(WorkbenchTool kind, string title, string description, bool disk, bool volume, bool external)
		{
			var section = new Section { Kind = kind, Title = title, ExternalOnly = external, Page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.DialogPanel }, Stack = new WorkbenchStack() };
			section.Page.Controls.Add(section.Stack);
			section.Page.Visible = false;
			pages.Controls.Add(section.Page);
			sections.Add(section);
			navigation.Items.Add(section);
			if (!String.IsNullOrEmpty(description)) Note(section, description);
			if (disk)
			{
				section.Disks = TargetSelector();
				LabeledField(section, external ? "Носитель" : "Диск", section.Disks);
section.Disks.Items.Add(external ? "Выберите внешний носитель…" : "Выберите диск…");
				section.Disks.SelectedIndex = 0;
				var refreshTargets = ActionButton("", RefreshDisks);
				refreshTargets.IconKey = "refresh";
				refreshTargets.AccessibleName = "Обновить диски";
				refreshTargets.MinimumSize = new Size(Px(36), Px(28));
				refreshTargets.Padding = new Padding(4, 2, 4, 2);
				tips.SetToolTip(refreshTargets, "Обновить список дисков");
				section.Targets.Controls.Add(refreshTargets);
				if (volume)
				{
					section.Volumes = TargetSelector();
					LabeledField(section, "Том", section.Volumes);
				}
				section.Hint = new Label { AutoSize = false, AutoEllipsis = true, Height = Font.Height + 6, ForeColor = Ui.DialogMute };
				// Changing the disk discards the previous SMART report and resets the result view.
				// It then rebuilds the volume list for the new disk and re-evaluates the buttons.
				section.Disks.SelectedIndexChanged += delegate { section.Report = null; if (section.Result != null) section.Result.Ready(section.Title); FillVolumes(section); Availability(); };
				if (section.Volumes != null) section.Volumes.SelectedIndexChanged += delegate { Availability(); };
}
			return section;
		}
		/// <summary>
		/// Builds the owner-drawn drop-down used for all target and API selectors. It draws disks
		/// and volumes with their size and letter, and keeps row and drop-down sizes in step with
		/// font and DPI.
		/// </summary>
		internal static ComboBox TargetSelector()
		{
			var combo = new SurfaceSelector
			{
				DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed,
				IntegralHeight = false, MaxDropDownItems = 5, FlatStyle = FlatStyle.Flat,
				BackColor = Ui.ListBack, ForeColor = Ui.ListFore
			};
			// Setting ItemHeight, MinimumSize or the drop-down sizes can raise SizeChanged again;
			// this flag stops fit from re-entering itself.
			bool fitting = false;
			Action fit = delegate
			{
				if (fitting) return;
				fitting = true;
				try
				{
					// Row height is the larger of font height + 6 and 24 px scaled by DPI. At 144
					// DPI with a 15-px font that is max(21, 36) = 36, so the closed box is at
					// least 44 px tall and a 3-item list drops down 3 * 36 + 2 = 110 px. At most 5
					// rows are shown.
					int row = Math.Max(combo.Font.Height + 6, (int)(24f * Ui.Dpi(combo) / 96f));
					Size collapsed = new Size(0, row + 8);
					int width = Math.Max(1, combo.Width);
					int dropHeight = Math.Min(5, Math.Max(1, combo.Items.Count)) * row + 2;
					if (combo.ItemHeight != row) combo.ItemHeight = row;
					if (combo.MinimumSize != collapsed) combo.MinimumSize = collapsed;
					if (combo.DropDownWidth != width) combo.DropDownWidth = width;
					if (combo.DropDownHeight != dropHeight) combo.DropDownHeight = dropHeight;
				}
				finally { fitting = false; }
			};
			combo.SizeChanged += delegate { fit(); };
			combo.FontChanged += delegate { fit(); };
			combo.DropDown += delegate { fit(); };
			combo.DrawItem += delegate(object s, DrawItemEventArgs e)
			{
				if (e.Index < 0 || e.Index >= combo.Items.Count) return;
				// ComboBoxEdit marks the closed box face. It is never painted as selected, so the
				// highlight and accent bar appear only inside the open list.
				bool edited = (e.State & DrawItemState.ComboBoxEdit) != 0;
				bool selected = !edited && (e.State & DrawItemState.Selected) != 0;
				Color back = selected ? Ui.MenuHot : Ui.ListBack;
				Color fore = combo.Enabled ? Ui.ListFore : Ui.DialogMute;
				using (SolidBrush row = new SolidBrush(back)) e.Graphics.FillRectangle(row, e.Bounds);
				object item = combo.Items[e.Index];
				Rectangle text = new Rectangle(e.Bounds.X + 3, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 6), e.Bounds.Height);
				const TextFormatFlags single = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
				string label = combo.GetItemText(item);
				DiskTools.Disk disk = item as DiskTools.Disk;
				if (disk != null)
				{
					// Disk size in GiB with one decimal, e.g. 500107862016 bytes becomes 465.8
					// ГиБ, drawn right-aligned. The label area then shrinks by that width plus 8
					// px so the two texts cannot overlap.
					string size = (disk.Bytes / 1073741824.0).ToString("F1") + " ГиБ";
					int sizeWidth = TextRenderer.MeasureText(e.Graphics, size, e.Font).Width;
					TextRenderer.DrawText(e.Graphics, size, e.Font,
						new Rectangle(Math.Max(text.Left, text.Right - sizeWidth), text.Top, Math.Min(sizeWidth, text.Width), text.Height),
						fore, single | TextFormatFlags.Right);
					text.Width = Math.Max(0, text.Width - sizeWidth - 8);
					label = "Диск " + disk.Number.ToString() + " · " + disk.Model;
				}
				else
				{
					DiskTools.Volume volume = item as DiskTools.Volume;
					if (volume != null)
					{
						// A volume without a letter is shown by the last 8 characters of its path,
						// after trailing backslashes and closing braces are trimmed.
						string tail = (volume.Path ?? "").TrimEnd('\\', '}');
						if (tail.Length > 8) tail = tail.Substring(tail.Length - 8);
						label = (volume.Letter ?? ("Том …" + tail)) + " · " + (volume.Bytes / 1073741824.0).ToString("F1") + " ГиБ";
					}
				}
				if (text.Width > 0) TextRenderer.DrawText(e.Graphics, label, e.Font, text, fore, single);
				if (!edited && selected) using (Pen marker = new Pen(Ui.Accent)) e.Graphics.DrawLine(marker, e.Bounds.Left + 1, e.Bounds.Top + 4, e.Bounds.Left + 1, e.Bounds.Bottom - 4);
			};
			fit();
			return combo;
		}
		/// <summary>
		/// Adds a muted text row; on external-only pages it becomes a bold, tinted warning banner.
		/// </summary>
		private void Note(Section section, string text)
		{
			var label = new Label { Text = text, AutoSize = true, ForeColor = Ui.DialogMute };
if (section.ExternalOnly)
			{
				label.Font = new Font(Font, FontStyle.Bold);
				label.Padding = new Padding(8, 5, 8, 5);
				bool dark = BackColor.GetBrightness() < 0.45F;
				label.BackColor = dark ? Color.FromArgb(49, 35, 21) : Color.FromArgb(255, 242, 221);
				label.ForeColor = dark ? Color.FromArgb(255, 185, 115) : Color.FromArgb(143, 63, 7);
			}
			section.Stack.AddRow(label);
		}
		private void FitHeader()
		{
			if (header == null || headerActions == null) return;
			// The heading gets the header width left after the action buttons and a 26-px gap, but
			// never less than 55 px. Longer titles end with an ellipsis, and the tooltip carries
			// the full title.
			int reserved = header.ClientSize.Width - headerActions.GetPreferredSize(Size.Empty).Width - 26;
			heading.Width = Math.Max(55, reserved);
			heading.Height = Math.Max(30, Font.Height + 10);
			tips.SetToolTip(heading, current == null ? "Инструменты" : current.Title);
		}
		private void FitNavigation()
		{
			if (navigation == null) return;
			// The list height is shared evenly among the rows, each kept between font height + 2
			// and 32 px; 8 sections in 200 px give 25 px per row.
			navigation.ItemHeight = Math.Max(Font.Height + 2, Math.Min(32, navigation.ClientSize.Height / Math.Max(1, sections.Count)));
			if (body != null && sections.Count > 0)
			{
				int dpi = Ui.Dpi(navigation);
				// The column is at least 166 px scaled by DPI and wide enough for the longest
				// navigation title plus 40 px for the icon. It is capped at the larger of 160 px
				// scaled and 29% of the panel width, e.g. 290 px in a 1000-px panel at 96 DPI.
				float width = Math.Min(Math.Max((int)Math.Ceiling(166 * dpi / 96.0), sections.Max(delegate(Section s) { return TextRenderer.MeasureText(s.NavigationTitle, navigation.Font).Width + (int)Math.Ceiling(40 * dpi / 96.0); })), Math.Max((float)Math.Ceiling(160 * dpi / 96.0), ClientSize.Width * 0.29F));
				// The width is changed only when it differs by more than 1 px, so float rounding
				// does not trigger repeated layouts.
				if (Math.Abs(body.ColumnStyles[0].Width - width) > 1F) body.ColumnStyles[0].Width = width;
			}
			KeepNavigationVisible();
		}
		private void KeepNavigationVisible()
		{
			int index = navigation.SelectedIndex;
			if (index < 0 || navigation.ClientSize.Height <= 0) return;
			Rectangle bounds = navigation.GetItemRectangle(index);
			if (bounds.Top < 0) navigation.TopIndex = index;
			else if (bounds.Bottom > navigation.ClientSize.Height)
			{
				// Scrolls so the selected row sits at the bottom: with 200 px and 25-px rows, 8
				// rows fit, so index 9 gives TopIndex 9 - 8 + 1 = 2.
				navigation.TopIndex = Math.Max(0, index - Math.Max(1, navigation.ClientSize.Height / navigation.ItemHeight) + 1);
			}
		}
		/// <summary>
		/// Scales a 96-DPI pixel value to the control's DPI, rounded and never below 1; e.g. 14 at
		/// 144 DPI gives 21.
		/// </summary>
		private int Px(double value) { return Math.Max(1, (int)Math.Round(value * Ui.Dpi(this) / 96.0)); }
		private void LabeledField(Section section, string text, Control input) { InlineField(section, text, input, true); }
		private void Field(Section section, string text, NumericUpDown input) { InlineField(section, text, input, false); }
		/// <summary>
		/// Adds a labelled input to the section's target row (disk, volume and adapter selectors)
		/// or to its field row (numbers and the API list). The row is created on first use and
		/// appended to the stack, so rows appear in the order of their first field.
		/// </summary>
		private void InlineField(Section section, string text, Control input, bool target = false)
		{
			FlowLayoutPanel row = target ? section.Targets : section.Fields;
			if (row == null)
			{
				row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Padding.Empty };
				if (target) section.Targets = row; else section.Fields = row;
				section.Stack.AddRow(row);
			}
			FlowLayoutPanel group = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, Px(12), 0) };
			group.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(0, Px(3), Px(8), 0) });
			NumericUpDown numeric = input as NumericUpDown;
			if (numeric != null)
			{
				numeric.BackColor = Ui.ButtonBack;
				numeric.ForeColor = Ui.ListFore;
				numeric.BorderStyle = BorderStyle.None;
				numeric.TextAlign = HorizontalAlignment.Center;
			}
			Action fit = delegate
			{
				// Widths: volume selector 160 px, disk selector 280 px, other target selectors 320
				// px, other combos 112 px. A number box is as wide as the text of its Maximum plus
				// 30 px, at least 80 px; e.g. "1048576" for the RAM amount.
				input.Width = input is ComboBox
					? (target ? (input == section.Volumes ? Px(160) : input == section.Disks ? Px(280) : Px(320)) : Px(112))
					: Math.Max(Px(80), TextRenderer.MeasureText(((NumericUpDown)input).Maximum.ToString(), input.Font).Width + Px(30));
			};
			input.Margin = Padding.Empty;
			input.FontChanged += delegate { fit(); };
			fit();
			group.Controls.Add(input);
			row.Controls.Add(group);
		}
		private WorkbenchButton ActionButton(string text, Action action, Func<bool> guard = null)
		{
			var button = new WorkbenchButton { Text = text };
			// A null guard is replaced by one that always returns true, so Availability can call
			// every entry.
			guards.Add(button, guard ?? delegate { return true; });
			// Clicks are ignored while anything runs. Exceptions thrown synchronously by the
			// action, such as the IOException from Disk or Volume, are logged and shown in a
			// warning box; failures inside Run's worker are reported by Run instead.
			button.Click += delegate { if (IsRunning || globallyBusy()) return; try { action(); } catch (Exception error) { Log(error.Message); MessageBox.Show(this, error.Message, "Инструменты", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
			return button;
		}
		private void Add(Section section, string text, Action action, Func<bool> guard = null, string help = null)
		{
			if (section.Actions == null)
			{
				// Buttons share the field row when the section has one, so numbers and buttons
				// wrap together; otherwise a new row is appended.
				section.Actions = section.Fields ?? new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Padding.Empty };
				if (section.Fields == null) section.Stack.AddRow(section.Actions);
			}
			var button = ActionButton(text, action, guard);
			// Buttons of external-only sections and the /f repair button are marked as dangerous.
			button.Danger = section.ExternalOnly || text == "Исправить /f…";
			// The first button in a row becomes primary, unless it is dangerous or is "Обновить".
			// The GPU stress test is primary even though it follows the refresh button.
			button.Primary = !button.Danger && ((!section.Actions.Controls.OfType<Button>().Any() && text != "Обновить") || (section.Kind == WorkbenchTool.Gpu && text == "Стресс-тест"));
			button.Margin = new Padding(0, 0, 6, 2);
			section.Actions.Controls.Add(button);
			if (help != null) tips.SetToolTip(button, help);
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				tips.Dispose();
				if (refreshButton != null) refreshButton.Dispose();
				foreach (Section section in sections)
				{
					if (section.Hint != null) section.Hint.Dispose();
					// Pages still inside pages are disposed with the control tree by the base
					// class; only detached pages are disposed here. Hint labels are held in
					// sections and disposed explicitly.
					if (section.Page.Parent == null) section.Page.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		private static DiskTools.Disk SelectedDisk(Section section) { return section.Disks == null ? null : section.Disks.SelectedItem as DiskTools.Disk; }
		private static DiskTools.Volume SelectedVolume(Section section) { return section.Volumes == null ? null : section.Volumes.SelectedItem as DiskTools.Volume; }
		/// <summary>
		/// Returns the volume to format only when the selected disk has exactly one known volume;
		/// Take(2) is enough to tell one from several.
		/// </summary>
		private DiskTools.Volume FormatVolume(Section section)
		{
			DiskTools.Disk disk = SelectedDisk(section);
			if (disk == null) return null;
			List<DiskTools.Volume> volumes = knownVolumes.Where(v => v.DiskNumber == disk.Number).Take(2).ToList();
			return volumes.Count == 1 ? volumes[0] : null;
		}
		private static bool CanWrite(Section section) { return DiskTools.CanOverwrite(SelectedDisk(section)); }
		/// <summary>
		/// Throws an IOException with a message for the user; ActionButton catches it and shows it.
		/// </summary>
		private static DiskTools.Disk Disk(Section section) { return SelectedDisk(section) ?? throw new IOException("Сначала выберите диск."); }
		private static DiskTools.Volume Volume(Section section) { return SelectedVolume(section) ?? throw new IOException("Выберите том с файловой системой и буквой диска."); }
		/// <summary>
		/// Switches the visible page and loads that section's journal into the shared output box.
		/// It then refreshes buttons, header and device card. Memory limits are reread on every
		/// visit; GPU adapters are read only on the first visit while idle.
		/// </summary>
		private void SelectSection(int index)
		{
			if (index < 0 || index >= sections.Count) return;
			current = sections[index];
			heading.Text = current.Title;
			pages.SuspendLayout();
			foreach (Section section in sections) section.Page.Visible = object.ReferenceEquals(section, current);
			current.Page.Visible = true;
			current.Page.BringToFront();
			pages.ResumeLayout(true);
			output.Text = current.Journal.ToString();
			Availability();
			FitHeader();
			UpdateDeviceCard(current);
			if (object.ReferenceEquals(current, memorySection)) RefreshMemory();
			if (object.ReferenceEquals(current, gpuSection) && !gpuInventoryLoaded && !IsRunning && !globallyBusy()) RefreshGpu();
		}

/// <summary>
/// Fills the result view's device card with "caption|value" strings. Disk sections describe the
/// selected disk, or show dashes when none is selected. CPU, memory and GPU sections describe the
/// hardware and the chosen test settings.
/// </summary>
private void UpdateDeviceCard(Section section)
		{
			if (section == null || section.Result == null) return;
			DiskTools.Disk disk = SelectedDisk(section);
			if (section.Disks != null)
			{
				if (disk == null)
				{
					section.Result.Device(section.ExternalOnly ? "Внешний носитель не выбран" : "Накопитель не выбран",
						new[] { "Устройство|—", "Объём|—", "Подключение|—" });
					return;
				}
				DiskTools.Volume volume = SelectedVolume(section);
				// The third entry depends on the tool: Repair and Disk show the chosen volume
				// letter, Format shows FAT32, and Image shows the whole disk. SMART shows whether
				// access is read-only for a protected disk.
				string operation = section.Kind == WorkbenchTool.Repair || section.Kind == WorkbenchTool.Disk
					? "Том|" + (volume == null || volume.Letter == null ? "не выбран" : volume.Letter)
					: section.Kind == WorkbenchTool.Format ? "Файловая система|FAT32"
					: section.Kind == WorkbenchTool.Image ? "Запись|Весь диск"
					: "Доступ|" + (disk.Protected ? "Системный · чтение" : "Диагностика");
				section.Result.Device(disk.Model ?? ("Диск " + disk.Number.ToString()),
					new[] { "Объём|" + (disk.Bytes / 1073741824.0).ToString("F1") + " ГиБ", "Шина|" + (String.IsNullOrWhiteSpace(disk.Bus) ? "не сообщена" : disk.Bus),
						operation, "Номер|" + disk.Number.ToString(), "S/N|" + (String.IsNullOrWhiteSpace(disk.Serial) ? "не сообщён" : disk.Serial),
						"Тип|" + (disk.Protected ? "Системный" : disk.External ? "Внешний" : "Внутренний") });
				return;
			}
			if (section.Kind == WorkbenchTool.Cpu)
			{
				// Reads processor 0's registry entry once per panel. A missing key yields empty
				// strings; any exception leaves the model empty.
				if (cpuModel == null) try { using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) { cpuModel = Convert.ToString(key == null ? null : key.GetValue("ProcessorNameString")).Trim(); cpuVendor = Convert.ToString(key == null ? null : key.GetValue("VendorIdentifier")); cpuClock = Convert.ToString(key == null ? null : key.GetValue("~MHz")); } } catch { cpuModel = ""; }
				section.Result.Device(String.IsNullOrWhiteSpace(cpuModel) ? "Процессор · модель недоступна" : cpuModel,
					new[] { "Потоки ОС|" + Environment.ProcessorCount.ToString(), "Нагрузка|" + threads.Value.ToString(),
						"Время|" + seconds.Value.ToString() + " с", "Бренд|" + (String.IsNullOrEmpty(cpuVendor) ? "не сообщён" : cpuVendor),
						"Частота|" + (String.IsNullOrEmpty(cpuClock) ? "нет данных" : cpuClock + " МГц"),
						"Процесс|" + (Environment.Is64BitProcess ? "64 бит" : "32 бита") });
			}
			else if (section.Kind == WorkbenchTool.Memory)
			{
				try
				{
					MemoryTest.Info info = MemoryTest.ReadInfo();
					// Sizes are in GiB with one decimal; the used amount is Total - Available, and
					// the reserve is shown in MiB.
					section.Result.Device("Оперативная память", new[] { "Установлено|" + (info.Total / 1073741824.0).ToString("F1") + " ГиБ",
						"Доступно|" + (info.Available / 1073741824.0).ToString("F1") + " ГиБ", "Для теста|" + info.MaximumMiB.ToString() + " МиБ",
						"Занято|" + ((info.Total - info.Available) / 1073741824.0).ToString("F1") + " ГиБ", "Резерв|" + (info.Reserve / 1048576L).ToString() + " МиБ",
						"Выбрано|" + ramMegabytes.Value.ToString() + " МиБ" });
				}
				catch { section.Result.Device("Оперативная память", new[] { "Объём|нет данных", "Режим|Запись + чтение", "Резерв|Для Windows" }); }
			}
			else if (section.Kind == WorkbenchTool.Gpu)
			{
				GpuTest.Adapter gpu = gpuAdapters.SelectedItem as GpuTest.Adapter;
				VulkanTest.Adapter vulkanGpu = gpuAdapters.SelectedItem as VulkanTest.Adapter;
				// The name comes from a DirectX adapter, otherwise from a Vulkan adapter when one
				// is selected. Vendor and device IDs are shown as 4-digit
				// hex, e.g. 255 becomes 00FF.
				section.Result.Device((gpu == null ? null : gpu.Name) ?? (vulkanGpu != null ? vulkanGpu.Name : "Видеокарта не выбрана"),
					new[] { "API|" + (vulkanGpu == null ? Convert.ToString(gpuApi.SelectedItem) : "Vulkan " + vulkanGpu.Version), "Видеопамять|" + (gpu == null ? "не сообщена" : (gpu.DedicatedBytes / 1073741824.0).ToString("F1") + " ГиБ"),
						"Время|" + gpuSeconds.Value.ToString() + " с", "Общая RAM|" + (gpu == null ? "нет данных" : (gpu.SharedBytes / 1073741824.0).ToString("F1") + " ГиБ"),
						"Vendor ID|" + (gpu == null ? (vulkanGpu == null ? "нет данных" : vulkanGpu.Vendor.ToString("X4")) : gpu.Vendor.ToString("X4")), "Device ID|" + (gpu == null ? (vulkanGpu == null ? "нет данных" : vulkanGpu.Device.ToString("X4")) : gpu.Device.ToString("X4")) });
			}
		}
		/// <summary>
		/// Updates the limit label and the amount tooltip; on failure the label is cleared and the
		/// error moves to the label's tooltip.
		/// </summary>
		private void RefreshMemory()
		{
			try
			{
				MemoryTest.Info info = MemoryTest.ReadInfo();
				ramInfo.Text = "Лимит памяти: " + info.MaximumMiB.ToString() + " МиБ";
				tips.SetToolTip(ramMegabytes, ramInfo.Text);
			}
			catch (Exception error) { ramInfo.Text = ""; tips.SetToolTip(ramInfo, error.Message); }
		}
		private void RunMemory()
		{
			int amount = (int)ramMegabytes.Value, duration = (int)ramSeconds.Value;
			// The 16 MiB increment does not stop typed values, so the multiple of 16 is enforced
			// here before anything starts.
			if (amount % 16 != 0) { state.Text = "Объём ОЗУ должен быть кратен 16 МиБ."; return; }
			// LatestProgress receives each report and posts it to the UI thread through UI. Each
			// posted update checks that it still belongs to the running operation before touching
			// the controls.
			var latest = new LatestProgress(delegate(Action action) { UI(action); });
			Run("Заполнение ОЗУ…", delegate(System.Threading.CancellationToken token)
			{
				try { return MemoryTest.Run(amount, duration, token, delegate(MemoryTest.Progress data) { int generation = operationGeneration; latest.Report(delegate { if (!IsRunning || generation != operationGeneration) return; progress.Value = data.Percent; state.Text = data.Phase; if (current != null && current.Result != null) current.Result.ReportProgress(data.Percent, data.Phase); ramInfo.Text = "Проверяется " + (data.Allocated / 1048576L).ToString() + " МиБ"; }); }); }
				finally { Log("Тест ОЗУ завершён."); UI(RefreshMemory); }
			});
		}
		/// <summary>
		/// Reads adapters for the chosen API on a worker. The list is rebuilt in the completed
		/// callback on the UI thread, and the result view is left untouched.
		/// </summary>
		private void RefreshGpu()
		{
			object[] found = null;
			object selected = gpuAdapters.SelectedItem;
			bool vulkan = gpuApi.SelectedIndex == 1;
			// gpuApi index 1 is Vulkan. found is written by the worker and read only in completed,
			// which Run calls only after the task ran to completion.
			Run("Чтение видеокарт…", delegate(System.Threading.CancellationToken token) { token.ThrowIfCancellationRequested(); found = vulkan ? GpuWorker.ReadAdapters(token).Cast<object>().ToArray() : GpuTest.ReadAdapters().Cast<object>().ToArray(); return "Видеокарт " + (vulkan ? "Vulkan" : "DirectX") + ": " + found.Length.ToString(); }, true, delegate
			{ gpuAdapters.Items.Clear(); foreach (object gpu in found) gpuAdapters.Items.Add(gpu); if (found.Length == 0) { gpuAdapters.Items.Add("Нет поддерживаемых аппаратных GPU"); gpuAdapters.SelectedIndex = 0; } else { int index = Array.FindIndex(found, delegate(object gpu) { GpuTest.Adapter direct = gpu as GpuTest.Adapter; if (direct != null && selected is GpuTest.Adapter && direct.Luid == ((GpuTest.Adapter)selected).Luid) return true; VulkanTest.Adapter vulkanItem = gpu as VulkanTest.Adapter; return vulkanItem != null && selected is VulkanTest.Adapter && VulkanTest.Same(vulkanItem, (VulkanTest.Adapter)selected); }); gpuAdapters.SelectedIndex = Math.Max(0, index); } gpuInventoryLoaded = true; }, false, false);
		}
		private void RunGpu()
		{
			object adapter = gpuAdapters.SelectedItem;
			// Placeholder strings in the list start nothing.
			if (!(adapter is GpuTest.Adapter) && !(adapter is VulkanTest.Adapter)) return;
			int duration = (int)gpuSeconds.Value;
			// The API name and duration are captured on the UI thread for the progress text, e.g.
			// "Vulkan · 12 / 30 с".
			string api = gpuApi.Text;
			var latest = new LatestProgress(delegate(Action action) { UI(action); });
			Action<GpuTest.Progress> report = delegate(GpuTest.Progress data)
			{
				int generation = operationGeneration;
				latest.Report(delegate
				{
					if (!IsRunning || generation != operationGeneration) return;
					progress.Value = data.Percent;
					gpuInfo.Text = api + " · " + data.Seconds.ToString("F0") + " / " + duration.ToString() + " с";
					if (current != null && current.Result != null) current.Result.ReportProgress(data.Percent, "Проверка вычислений · " + api);
					state.Text = "Выполняется тест GPU";
				});
			};
			Run("Нагрузка GPU · " + api + "…", delegate(System.Threading.CancellationToken token)
			{
				VulkanTest.Adapter vulkanAdapter = adapter as VulkanTest.Adapter;
				return vulkanAdapter == null ? GpuTest.Run((GpuTest.Adapter)adapter, duration, token, report) : GpuWorker.Run(vulkanAdapter, duration, token, report);
			});
		}
		/// <summary>
		/// Rebuilds the page as the input stack followed by a result view docked at the top. The
		/// view's height is refitted whenever the page or the stack changes size.
		/// </summary>
		private void AttachResult(Section section)
		{
			section.Page.Controls.Remove(section.Stack);
			int side = Px(6);
			section.Page.Padding = new Padding(side);
			section.Stack.BackColor = Ui.ListBack;
			section.Stack.Padding = new Padding(side);
			section.Result = new ToolTestView { Kind = section.Kind, Dock = DockStyle.Top };
			section.Result.Ready(section.Title);
			UpdateDeviceCard(section);
			section.Page.Controls.Add(section.Stack);
			section.Page.Controls.Add(section.Result);
			Action fit = delegate
			{
				if (section.Page.IsDisposed) return;
				int minimum = Math.Max(Px(18), Font.Height) + Px(6);
				int fitted = Font.Height * 3 + Px(28);
				int available = section.Page.ClientSize.Height - section.Page.Padding.Vertical - section.Stack.Height;
				// The height is the room left under the stack, at least one text line and at most
				// three. With a 15-px font at 96 DPI, minimum is 24 and fitted is 73; a 300-px
				// page with 12 px of padding and a 250-px stack leaves 38, so 38 is used.
				int preferred = Math.Min(fitted, Math.Max(minimum, available));
				if (section.Result.Height != preferred) section.Result.Height = preferred;
			};
			section.Page.SizeChanged += delegate { fit(); };
			section.Stack.SizeChanged += delegate { fit(); };
			fit();
		}
		/// <summary>
		/// Posts a benchmark phase to the section that was visible when the sample arrived, reusing
		/// the bar's current percentage. The CPU page shows a fixed phase text; others show the
		/// sample's phase.
		/// </summary>
		private void ReportBenchmark(ToolBenchmarks.Sample sample)
		{
			int generation = operationGeneration;
			Section owner = current;
			UI(delegate { if (!IsRunning || generation != operationGeneration) return; if (owner != null && owner.Result != null) owner.Result.ReportProgress(progress.Value, owner.Title == "Процессор" ? "Проверка вычислений" : sample.Phase); });
		}
		/// <summary>
		/// Rebuilds the volume list for the selected disk and keeps the previous choice by path.
		/// Sections that are not external-only fall back to the first volume with a letter;
		/// external-only ones stay on the placeholder.
		/// </summary>
		private void FillVolumes(Section section)
		{
			if (section.Volumes == null) return;
			string selectedPath = SelectedVolume(section) == null ? null : SelectedVolume(section).Path;
			section.Volumes.Items.Clear();
			section.Volumes.Items.Add("Выберите том…");
			section.Volumes.SelectedIndex = 0;
			DiskTools.Disk disk = SelectedDisk(section);
			if (disk == null) return;
			foreach (DiskTools.Volume volume in knownVolumes.Where(v => v.DiskNumber == disk.Number))
			{
				int index = section.Volumes.Items.Add(volume);
				if (volume.Path == selectedPath) section.Volumes.SelectedIndex = index;
			}
			if (!section.ExternalOnly && section.Volumes.SelectedIndex == 0)
				for (int i = 1; i < section.Volumes.Items.Count; i++)
					if (((DiskTools.Volume)section.Volumes.Items[i]).Letter != null)
					{ section.Volumes.SelectedIndex = i; break; }
		}
		/// <summary>
		/// Stores the new inventory and refills every disk selector, keeping each section's disk
		/// and volume choice where they still exist.
		/// </summary>
		private void ApplyInventory(List<DiskTools.Disk> found, List<DiskTools.Volume> volumes)
		{
			knownDisks = found; knownVolumes = volumes;
			foreach (Section section in sections.Where(delegate(Section s) { return s.Disks != null; }))
			{
				DiskTools.Disk selectedDisk = SelectedDisk(section);
				string selectedPath = SelectedVolume(section) == null ? null : SelectedVolume(section).Path;
				section.Disks.Items.Clear();
				section.Disks.Items.Add(section.ExternalOnly ? "Выберите внешний носитель…" : "Выберите диск…");
				section.Disks.SelectedIndex = 0;
				// External-only selectors list only disks that CanOverwrite accepts. The previous
				// disk is found again with SameDisk; other sections default to the first disk.
				foreach (DiskTools.Disk disk in found.Where(d => !section.ExternalOnly || DiskTools.CanOverwrite(d)))
				{
					int index = section.Disks.Items.Add(disk);
					if (DiskTools.SameDisk(selectedDisk, disk)) section.Disks.SelectedIndex = index;
				}
				if (!section.ExternalOnly && section.Disks.SelectedIndex == 0 && section.Disks.Items.Count > 1) section.Disks.SelectedIndex = 1;
				FillVolumes(section);
				// Clearing and reselecting disks fires the disk handler, which refills volumes and
				// loses the volume choice, so the path saved before clearing is applied again
				// here.
				if (selectedPath != null && section.Volumes != null) for (int i = 1; i < section.Volumes.Items.Count; i++) if (((DiskTools.Volume)section.Volumes.Items[i]).Path == selectedPath) section.Volumes.SelectedIndex = i;
			}
			Availability();
		}
		private void Availability()
		{
			// Inputs and navigation are locked while an operation runs, so its parameters and page
			// cannot change underneath it.
			gpuAdapters.Enabled = gpuApi.Enabled = gpuSeconds.Enabled = !IsRunning;
			seconds.Enabled = ramMegabytes.Enabled = ramSeconds.Enabled = !IsRunning;
			threads.Enabled = !IsRunning;
			megabytes.Enabled = !IsRunning;
			foreach (KeyValuePair<Button, Func<bool>> pair in guards) pair.Key.Enabled = !IsRunning && pair.Value();
			navigation.Enabled = !IsRunning;
			if (formatSection != null)
			{
				DiskTools.Disk formatDisk = SelectedDisk(formatSection);
				// The count is -1 without a disk, which hides the notice. Zero or several volumes
				// show why the format button is disabled.
				int volumeCount = formatDisk == null ? -1 : knownVolumes.Count(v => v.DiskNumber == formatDisk.Number);
				formatNotice.Visible = volumeCount == 0 || volumeCount > 1;
				formatNotice.Text = volumeCount == 0 ? "Нет доступного раздела для FAT32." : (volumeCount > 1 ? "Несколько разделов: форматирование без выбора неоднозначно." : "");
			}
			foreach (Section section in sections.Where(delegate(Section s) { return s.Disks != null; }))
			{
				section.Disks.Enabled = !IsRunning;
				if (section.Volumes != null) section.Volumes.Enabled = !IsRunning && SelectedDisk(section) != null;
				DiskTools.Disk disk = SelectedDisk(section);
				// Hint shows bus and serial of the selected disk, or tells the user how to get a
				// disk into the list.
				section.Hint.Text = disk == null
					? (section.ExternalOnly ? "Выберите внешний незащищённый носитель." : "Нет дисков. Обновите список; подробности в журнале.")
					: disk.Bus + " · S/N: " + (String.IsNullOrWhiteSpace(disk.Serial) ? "не сообщён" : disk.Serial)
						+ (disk.Protected ? " · только диагностика" : "");
				tips.SetToolTip(section.Disks, (disk == null ? "" : disk + "\n") + section.Hint.Text);
				if (section.Volumes != null) tips.SetToolTip(section.Volumes, SelectedVolume(section) == null ? "Выберите том." : SelectedVolume(section).ToString());
				UpdateDeviceCard(section);
			}
		}
		/// <summary>
		/// Posts to the UI thread with BeginInvoke. Nothing is posted before the handle exists or
		/// after disposal, and disposal is checked again when the delegate runs.
		/// </summary>
		private void UI(Action action) { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (!IsDisposed) action(); })); }
		private void Log(string text)
		{
			// Callable from any thread: off the UI thread it re-posts itself through UI.
			if (InvokeRequired) { UI(delegate { Log(text); }); return; }
			// Entries go to the journal of the visible section, stamped HH:mm:ss. Before any
			// section is selected, nothing is logged.
			if (current == null) return;
			current.Journal.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + text);
			output.Text = current.Journal.ToString();
			output.SelectionStart = output.TextLength; output.ScrollToCaret();
		}
		private void ToggleJournal(bool visible)
		{
			showJournal = visible;
			output.Visible = visible;
			// The journal takes a third of the panel, at least 80 px and at most the larger of 110
			// px and seven lines. With a 600-px panel and a 15-px font that is min(200, 110) =
			// 110.
			root.RowStyles[2].Height = visible
				? Math.Min(Math.Max(80, root.ClientSize.Height / 3), Math.Max(110, Font.Height * 7))
				: 0;
			journal.Text = visible ? "Скрыть журнал" : "Журнал";
			root.PerformLayout();
		}
    }
}
