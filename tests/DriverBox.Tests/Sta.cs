/*
 * Helpers let tests drive Windows Forms code: Run executes a test body on a fresh STA thread and
 * rethrows its failure on the caller, Pump runs that thread's message loop until a condition
 * holds, and All, Open and Button find controls by walking the control tree. Parallel test
 * execution is turned off for the assembly, because several tests delete and rewrite the same
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverBox.Tests
{
    /// <summary>
    /// Runs Windows Forms code on its own STA thread and pumps its messages while waiting.
    /// </summary>
    internal static class Sta
    {
        public static void Run(Action action)
        {
            ExceptionDispatchInfo failure = null;
            // The exception is caught and stored rather than left to escape, because an unhandled
            // exception on a worker thread ends the process instead of failing the test.
            var thread = new Thread(() => { try { action(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) failure.Throw();
        }
        public static void Pump(Func<bool> done, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // done is checked before the deadline, so a condition that is already true returns at
            // once even when timeoutMs is zero.
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Не дождались окончания операции.");
                // DoEvents handles pending messages, such as timer ticks and repaints, that a
                // plain sleep would hold back.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                // The walk is depth-first and pre-order: each control comes before its
                // descendants.
                foreach (Control inner in All(child)) yield return inner;
            }
        }
        /// <summary>
        /// Shows the section titled title through the panel's navigation list and returns its result view.
        /// </summary>
        public static ToolTestView Open(ToolsPanel panel, string title)
        {
            ListBox navigation = All(panel).OfType<ListBox>().Single();
            // FindIndex gives -1 when no item's text matches, and -1 clears the selection.
            navigation.SelectedIndex = navigation.Items.Cast<object>().ToList().FindIndex(item => item.ToString() == title);
            // One pass of the message loop lets the panel react to the new selection before the
            // visible view is looked up.
            Application.DoEvents();
            return All(panel).OfType<ToolTestView>().Single(view => view.Visible);
        }
        public static WorkbenchButton Button(Control root, string text)
        {
            return All(root).OfType<WorkbenchButton>().Single(button => button.Visible && button.Text == text);
        }
    }
}
