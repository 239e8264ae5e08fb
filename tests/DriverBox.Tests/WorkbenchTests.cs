/*
 * UI tests of the diagnostic workbench. Two tests open MainForm, switch its ToolsPanel to the
 * processor section and press its buttons, pumping messages until the ToolTestView's Stage leaves
 * the states they wait through. The others call ToolTestView.Complete directly and check which
 * verdict Stage takes from the report text. Stages are compared as plain strings such as
 * "running", "complete", "stopped", "warning" and "unavailable".
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DriverBox.Tests
{
    public class WorkbenchTests
    {
        [Fact]
        public void CpuStressTestFromItsButtonEndsComplete()
        {
            Sta.Run(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    ToolsPanel panel = form.Controls.OfType<ToolsPanel>().Single();
                    ToolTestView view = Sta.Open(panel, "Процессор");
                    // This numeric field is identified only by its Maximum of 300; First takes the
                    // first visible match in tree order.
                    Sta.All(panel).OfType<NumericUpDown>().First(n => n.Visible && n.Maximum == 300).Value = 5;
                    Sta.Button(panel, "Стресс-тест").PerformClick();
                    // Waiting for any stage other than ready and running lets a failure or stop
                    // end the wait too, so the assertion below reports the actual stage instead of
                    // a timeout.
                    Sta.Pump(() => view.Stage != "ready" && view.Stage != "running", 60000);
                    Assert.Equal("complete", view.Stage);
                    Assert.Equal("Тест завершён", view.Title);
                }
            });
        }

        [Fact]
        public void StopEndsTheRunningTestAndTheJournalSaysSo()
        {
            Sta.Run(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    ToolsPanel panel = form.Controls.OfType<ToolsPanel>().Single();
                    ToolTestView view = Sta.Open(panel, "Процессор");
                    Sta.Button(panel, "Стресс-тест").PerformClick();
                    // A percentage above zero shows the test has really started before Stop is
                    // pressed.
                    Sta.Pump(() => view.Stage == "running" && view.Percentage > 0, 30000);
                    Sta.Button(panel, "Стоп").PerformClick();
                    Sta.Pump(() => view.Stage != "running", 30000);
                    Assert.Equal("stopped", view.Stage);
                    // The journal is found as the one read-only multiline text box in the panel.
                    string journal = Sta.All(panel).OfType<TextBox>().Single(box => box.ReadOnly && box.Multiline).Text;
                    Assert.Contains("Запрошена остановка текущей операции.", journal);
                    Assert.Contains("Операция остановлена.", journal);
                }
            });
        }

        /// <summary>
        /// In these cases SMART text saying data is unavailable gives unavailable, a failure
        /// forecast or a reached threshold gives warning, and a plain device state gives complete;
        /// the Memory report and a null Gpu report give warning, while the Cpu and Repair reports
        /// give complete.
        /// </summary>
        [Theory]
        [InlineData("Smart", "Диск 1\r\nДанные SMART недоступны\r\n", "unavailable")]
        [InlineData("Smart", "Прогноз SMART: ПРОГНОЗИРУЕТСЯ ОТКАЗ\r\n", "warning")]
        [InlineData("Smart", "05 · Переназначенные секторы · 10 / 10 / 36 · 0 · ПОРОГ ДОСТИГНУТ\r\n", "warning")]
        [InlineData("Smart", "Состояние устройства Windows: Работает\r\n", "complete")]
        [InlineData("Cpu", "CPU: 2 потока. Контрольные вычисления совпали.", "complete")]
        [InlineData("Memory", "ОЗУ: заполнено 64 МиБ.", "warning")]
        [InlineData("Gpu", null, "warning")]
        [InlineData("Repair", "CHKDSK: найдены ошибки.", "complete")]
        public void CompleteChoosesTheVerdictFromTheReport(string kind, string report, string stage)
        {
            Sta.Run(() =>
            {
                // Enum.Parse maps the kind name onto WorkbenchTool; an unknown name throws.
                using (var view = new ToolTestView { Kind = (WorkbenchTool)Enum.Parse(typeof(WorkbenchTool), kind) })
                {
                    view.Complete("Раздел", report);
                    Assert.Equal(stage, view.Stage);
                    // Whatever the verdict, Complete leaves Percentage at 100.
                    Assert.Equal(100, view.Percentage);
                }
            });
        }

        [Fact]
        public void DiskVerdictKeepsOnlyTheThroughputLines()
        {
            Sta.Run(() =>
            {
                using (var view = new ToolTestView { Kind = WorkbenchTool.Disk })
                {
                    view.Complete("Скорость диска", "Тестовый файл 64 МиБ.\r\nЗапись с WriteThrough: 50,0 МиБ/с.\r\nЧтение с проверкой данных: 90,0 МиБ/с.\r\nФайл удалён после теста.");
                    Assert.Equal("complete", view.Stage);
                    // Detail keeps only the two throughput lines and joins them with \n, although
                    // the report used \r\n.
                    Assert.Equal("Запись с WriteThrough: 50,0 МиБ/с.\nЧтение с проверкой данных: 90,0 МиБ/с.", view.Detail);
                }
            });
        }
    }
}
