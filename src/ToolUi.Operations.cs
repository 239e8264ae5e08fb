/*
 * Implements the disk actions behind the section buttons. Each one reads its target from the
 * section, asks the user where needed, then hands a blocking DiskTools or ToolBenchmarks call to
 * Run. Image writing and formatting must first pass Confirm. SMART results are shown in a window
 * built by SmartWindow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DriverBox
{
	internal sealed partial class ToolsPanel
	{
		private void RefreshDisks()
		{
			DiskTools.Inventory inventory=null;
			// Runs without cancel or result view; completed marks the inventory as loaded and
			// applies the lists. The summary counts disks that CanOverwrite accepts and appends
			// warnings one per line.
			Run("Чтение списка дисков…", _ => { inventory=DiskTools.ReadInventory(); return "Найдено дисков: "+inventory.Disks.Count+"; томов: "+inventory.Volumes.Count+". Доступно внешних для записи: "+inventory.Disks.Count(DiskTools.CanOverwrite)+(inventory.Warnings.Count==0?"":"\r\n"+String.Join("\r\n",inventory.Warnings)); }, false, () => { inventoryLoaded=true; ApplyInventory(inventory.Disks,inventory.Volumes); }, false, false);
		}
		/// <summary>
		/// Refuses disks that CanOverwrite rejects before any dialog appears. It then requires
		/// typing the exact phrase, e.g. "СТЕРЕТЬ 3" for disk 3. Only the confirm button, enabled
		/// on an exact match, returns true; Cancel, Escape or closing return false.
		/// </summary>
		private bool Confirm(DiskTools.Disk disk, string operation)
		{
			if (!DiskTools.CanOverwrite(disk)) throw new IOException("Запись и форматирование разрешены только на внешнем незащищённом носителе.");
			using (Form form=new Form { Icon=Ui.LoadAppIcon(), Text="Удаление данных на внешнем носителе", StartPosition=FormStartPosition.CenterParent, ClientSize=new Size(640,420), MinimumSize=new Size(600,400), BackColor=Ui.DialogBack, ForeColor=Ui.DialogFore, Font=Font, AutoScaleMode=AutoScaleMode.Dpi })
			{
				Panel dialogScroll=new Panel { Dock=DockStyle.Fill, AutoScroll=true };
				WorkbenchStack dialogStack=new WorkbenchStack();
				dialogScroll.Controls.Add(dialogStack); form.Controls.Add(dialogScroll);
				string phrase="СТЕРЕТЬ "+disk.Number;
				Label warning=new Label { Text=operation+"\n\n"+disk+"\n\nПроверьте модель и серийный номер. Для подтверждения введите: "+phrase, AutoSize=true }; dialogStack.AddRow(warning);
				TextBox input=new TextBox(); dialogStack.AddRow(input);
				WorkbenchButton yes=new WorkbenchButton { Text="Подтвердить удаление данных", Enabled=false }; WorkbenchButton no=new WorkbenchButton { Text="Отмена", DialogResult=DialogResult.Cancel };
				input.TextChanged+=(_,__)=>yes.Enabled=input.Text==phrase;
				yes.Click+=(_,__)=>{ form.DialogResult=DialogResult.OK; }; dialogStack.AddRow(yes); dialogStack.AddRow(no); form.CancelButton=no;
				return form.ShowDialog(this)==DialogResult.OK;
			}
		}
		private void WriteImage(Section section)
		{
			DiskTools.Disk disk=Disk(section); string path;
			using (OpenFileDialog dialog=new OpenFileDialog { Filter="Дисковые образы|*.img;*.iso;*.dd;*.bin|Все файлы|*.*", CheckFileExists=true })
			{
				// The image file is chosen before the confirmation so its path appears in the
				// warning text.
				if (dialog.ShowDialog(this)!=DialogResult.OK || !Confirm(disk,"ЗАПИСЬ ОБРАЗА: "+dialog.FileName+"\nБудут перезаписаны данные и разделы всего диска.")) return;
				path=dialog.FileName; Run("Запись образа и проверка SHA-256…", token=> { DiskTools.WriteImage(disk,path,token,Percent); return "Образ записан. SHA-256 совпал. Обновите список дисков."; });
			}
		}
		private void Format(Section section)
		{
			// The volume is picked by FormatVolume; without exactly one volume, the IOException
			// reaches ActionButton.
			DiskTools.Disk disk=Disk(section); DiskTools.Volume volume=FormatVolume(section) ?? throw new IOException("Для форматирования без выбора нужен один доступный раздел на внешнем диске.");
			if (!Confirm(disk,"ФОРМАТИРОВАНИЕ FAT32: "+volume+"\nВсе файлы этого тома будут потеряны.")) return;
			Run("Форматирование FAT32…", token=> { DiskTools.FormatFat32(disk,volume,token,Percent); return "FAT32 создана. Обновите список дисков."; });
		}
		private void Check(Section section, bool repair)
		{
			DiskTools.Disk disk=Disk(section); DiskTools.Volume volume=Volume(section);
			// Repair does nothing on a protected disk and otherwise asks yes/no with No as
			// default; a plain check asks nothing.
			if (repair && (disk.Protected || MessageBox.Show(this,"Исправление файловой системы изменяет том "+volume+". Сохраните важные данные.\nЗапустить исправление?","CHKDSK /f",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)) return;
			// Repair runs without cancel (allowCancel is !repair). Log is passed as the line
			// callback so the tool's output reaches the journal.
			Run(repair?"Исправление файловой системы…":"Проверка без исправления…", token => DiskTools.Repair(disk,volume,repair,token,Log),!repair);
		}
		private void ReadSmart(Section section)
		{
			DiskTools.Disk disk=Disk(section); section.Report=null;
			// The worker stores the report in section.Report, which also enables the report
			// button. completed opens the report window once the read succeeds.
			Run("Проверка SMART…",token=> section.Report=DiskTools.Smart(disk,token),true,()=>{ using (Form report=SmartWindow(disk,section.Report)) report.ShowDialog(this); }, false, true);
		}
		/// <summary>
		/// Builds the report window without showing it; the caller shows and disposes it.
		/// </summary>
		private Form SmartWindow(DiskTools.Disk disk, string report)
		{
			Rectangle area=Screen.FromControl(this).WorkingArea;
			// The client size is capped by the working area, e.g. a 1366 × 728 area gives 1040 ×
			// 648.
			Form form=new Form { Icon=Ui.LoadAppIcon(), Text="SMART · диск "+disk.Number+" · "+disk.Model, StartPosition=FormStartPosition.CenterParent, ClientSize=new Size(Math.Min(1040,area.Width-60),Math.Min(680,area.Height-80)), MinimumSize=new Size(Math.Min(640,area.Width-40),Math.Min(360,area.Height-40)), Font=Font, AutoScaleMode=AutoScaleMode.Dpi, BackColor=Ui.DialogBack, ForeColor=Ui.DialogFore, Padding=new Padding(10) };
			form.Shown+= delegate
			{
				// After showing, the form is shrunk to fit the working area minus 20 px and moved
				// fully inside it.
				form.Size=new Size(Math.Min(form.Width,area.Width-20),Math.Min(form.Height,area.Height-20));
				form.Location=new Point(Math.Max(area.Left,Math.Min(form.Left,area.Right-form.Width)),Math.Max(area.Top,Math.Min(form.Top,area.Bottom-form.Height)));
			};
			DarkListView values=new DarkListView { View=View.Details, FullRowSelect=true, GridLines=false, Dock=DockStyle.Fill, BackColor=Ui.ListBack, ForeColor=Ui.ListFore, BorderStyle=BorderStyle.None };
			FlowLayoutPanel gauges=new FlowLayoutPanel { Dock=DockStyle.Top, AutoSize=true, WrapContents=true, Padding=new Padding(0,0,0,12) };
			values.Columns.Add("Показатель",350); values.Columns.Add("Значение",420); values.Columns.Add("Оценка",120);
			foreach (string line in (report ?? "").Split(new[] { '\r','\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Each line is split at its first colon into key and trimmed value; a line without
				// a colon becomes a key with an empty value.
				int separator=line.IndexOf(':'); string key=separator<0?line:line.Substring(0,separator); string value=separator<0?"":line.Substring(separator+1).Trim();
				string verdict="—"; Color rowColor=Ui.ListFore;
				// Failure markers win over the specific keys, and the missing-data check comes
				// last.
				if (line.Contains("ПОРОГ ДОСТИГНУТ") || line.Contains("ПРОГНОЗИРУЕТСЯ ОТКАЗ")) { verdict="ОШИБКА"; rowColor=Color.IndianRed; }
				else if (key=="Критические предупреждения") { bool clean=value.StartsWith("нет"); verdict=clean?"OK":"ВНИМАНИЕ"; rowColor=clean?Color.SeaGreen:Color.DarkOrange; }
				else if (key=="Состояние устройства Windows") { bool ready=value=="Работает"; verdict=ready?"OK":"ПРОВЕРИТЬ"; rowColor=ready?Color.SeaGreen:Color.DarkOrange; }
				else if (line.Contains("нет данных") || line.Contains("недоступны")) { verdict="НЕТ ДАННЫХ"; rowColor=Ui.DialogMute; }
				// These four keys also get a tile at the top with the value in a large font.
				if (key=="Наработка, часов" || key=="Циклы питания" || key=="Температура накопителя" || key=="Израсходованный ресурс")
				{
					var gauge=new Panel { Width=210, Height=78, BackColor=Ui.DialogPanel, Margin=new Padding(0,0,8,8), Padding=new Padding(12) };
					gauge.Controls.Add(new Label { Text=value, Dock=DockStyle.Fill, ForeColor=Ui.DialogFore, Font=Ui.TabFont, TextAlign=ContentAlignment.MiddleLeft, AutoEllipsis=true });
					gauge.Controls.Add(new Label { Text=key, Dock=DockStyle.Top, Height=24, ForeColor=Ui.DialogMute, AutoEllipsis=true });
					gauges.Controls.Add(gauge);
				}
				ListViewItem item=new ListViewItem(new[] { key,value,verdict }) { ForeColor=rowColor }; values.Items.Add(item);
			}
			// Columns split 42/43/15 percent of the list width minus 24 px, never less than 300
			// px.
			values.Resize += delegate { int width=Math.Max(300,values.ClientSize.Width-24); values.Columns[0].Width=width*42/100; values.Columns[1].Width=width*43/100; values.Columns[2].Width=width*15/100; };
			FlowLayoutPanel actions=new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Bottom, WrapContents=true };
			// The clipboard can be held by another process, which raises ExternalException; the
			// user is asked to retry.
			WorkbenchButton copy=new WorkbenchButton { Text="Копировать" }; copy.Click+=(_,__) => { try { Clipboard.SetText(report); } catch (ExternalException) { MessageBox.Show(form, "Буфер обмена занят. Повторите копирование."); } };
			// The report is saved as UTF-8 with a byte order mark.
			WorkbenchButton save=new WorkbenchButton { Text="Сохранить…" }; save.Click+= delegate { using (SaveFileDialog dialog=new SaveFileDialog { Filter="Текстовый отчёт|*.txt", FileName="SMART-диск-"+disk.Number+".txt" }) if (dialog.ShowDialog(form)==DialogResult.OK) { try { File.WriteAllText(dialog.FileName,report,new System.Text.UTF8Encoding(true)); } catch (Exception error) { MessageBox.Show(form, "Не удалось сохранить отчёт: "+error.Message); } } };
			WorkbenchButton close=new WorkbenchButton { Text="Закрыть", DialogResult=DialogResult.Cancel }; actions.Controls.AddRange(new Control[]{copy,save,close}); form.Controls.Add(values); form.Controls.Add(gauges); form.Controls.Add(actions); form.CancelButton=close;
			return form;
		}
		private void Benchmark(Section section)
		{
			DiskTools.Disk disk=Disk(section); DiskTools.Volume volume=Volume(section); string path;
			// The folder dialog starts at the selected volume's root.
			using (FolderBrowserDialog dialog=new FolderBrowserDialog { Description="Папка на выбранном диске для отдельного временного файла", SelectedPath=volume.Letter })
			{
				// The folder is checked with DiskTools.RequirePathOnDisk before Run. Any exception
				// it throws reaches ActionButton's handler, and no test starts.
				if (dialog.ShowDialog(this)!=DialogResult.OK) return; path=dialog.SelectedPath; DiskTools.RequirePathOnDisk(path,disk); int size=(int)megabytes.Value;
				Run("Тест записи и чтения…",token=>ToolBenchmarks.Disk(path,size,token,Percent,ReportBenchmark));
			}
		}
		private void ReadBenchmark(Section section)
		{
			DiskTools.Disk disk=Disk(section); DiskTools.Volume volume=Volume(section); string path;
			// The file dialog opens at the selected volume; the chosen file is only read.
			using (OpenFileDialog dialog=new OpenFileDialog { Title="Выберите файл на выбранном диске. Файл не изменяется.", InitialDirectory=volume.Letter, CheckFileExists=true })
			{
				// The size is read on the UI thread, and the file is checked against the disk,
				// before Run.
				if (dialog.ShowDialog(this)!=DialogResult.OK) return; path=dialog.FileName; DiskTools.RequirePathOnDisk(path,disk); int size=(int)megabytes.Value;
				Run("Тест только чтения…",token=>ToolBenchmarks.Read(path,size,token,Percent,ReportBenchmark));
			}
		}
	}
}
