/*
 * Drives the real MainForm on its own STA thread against a TestRegistry, reaching its private
 * controls and async methods by reflection. A WinForms timer waits for the first scan to fill the
 * grid, then runs every check in turn on the UI thread: listing, search, the object-type filter
 * with the detail pane, a refused toggle and two overlapping refreshes. Any exception is stored in
 * a shared variable and the form is closed. The test thread joins and then rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ContextMenuManager.Services;
using ContextMenuManager.UI;
using Microsoft.Win32;
using Xunit;

namespace ContextMenuManager.Tests;

public sealed class MainFormTests
{
    [Fact]
    public void ListsEntriesFiltersThemShowsDetailsAndStaysUsableAfterAFailedToggleOrAReplacedScan()
    {
        using var registry = new TestRegistry();
        TestRegistry.AddVerb(Registry.CurrentUser, @"*\shell\Hash", "hash.exe \"%1\"", ("MUIVerb", "计算哈希"));
        TestRegistry.AddVerb(Registry.CurrentUser, @"Directory\Background\shell\Term", "term.exe -d \"%V\"", ("", "终端"));
        TestRegistry.AddVerb(Registry.LocalMachine, @"Folder\shell\Sync", "sync.exe", ("", "同步"));
        // Written on the form's thread and read only after Join returns.
        Exception? failure = null;

        // WinForms needs an STA thread with a message loop, which Application.Run provides below.
        var thread = new Thread(() =>
        {
            try
            {
                using var form = new MainForm(registry.Scanner, registry.Writer, new Windows11ContextMenuService(registry.Paths), registry.Paths);
                var grid = Field<DataGridView>(form, "_grid");
                // Polls every 100 ms. After 30 seconds the checks run even on an empty grid, so
                // the test fails instead of hanging.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Inside Application.Run the awaits below resume on the UI thread, so every
                // control access stays on the thread that owns it.
                timer.Tick += async (_, _) =>
                {
                    if (grid.Rows.Count == 0 && DateTime.UtcNow < deadline) return;
                    // Stopped first, so later ticks cannot start the checks again while an await
                    // is pending.
                    timer.Stop();
                    try
                    {
                        // The grid may repeat a name, so names are made distinct and sorted
                        // ordinally to get a fixed order.
                        Assert.Equal(new[] { "同步", "终端", "计算哈希" }, Names(grid).Distinct().OrderBy(name => name, StringComparer.Ordinal).ToArray());

                        // The uppercase text still matches the lowercase hash.exe command, and the
                        // grid is filtered as soon as Text is set.
                        Field<TextBox>(form, "_searchBox").Text = "HASH.EXE";
                        Assert.Equal(new[] { "计算哈希" }, Names(grid).Distinct().ToArray());
                        Field<TextBox>(form, "_searchBox").Text = string.Empty;

                        Field<ComboBox>(form, "_objectTypeFilter").SelectedItem = "文件夹空白处";
                        Assert.Equal(new[] { "终端" }, Names(grid).Distinct().ToArray());
                        Assert.Equal("终端", Field<Label>(form, "_detailTitle").Text);
                        // The path is shown with the HKCU abbreviation and is compared without
                        // regard to case.
                        Assert.Equal(@"HKCU\Software\Classes\Directory\Background\shell\Term", Field<TextBox>(form, "_detailRegistryPath").Text, ignoreCase: true);
                        Assert.Equal("term.exe -d \"%V\"", Field<TextBox>(form, "_detailCommand").Text);
                        Field<ComboBox>(form, "_objectTypeFilter").SelectedIndex = 0;

                        // The entry changes after the scan, so the toggle is refused; its button
                        // must be usable again afterwards.
                        var answer = new System.Windows.Forms.Timer { Interval = 100 };
                        // Each form other than the main one is a dialog the toggle opened;
                        // answering OK keeps the awaited method from blocking.
                        answer.Tick += (_, _) =>
                        {
                            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                                dialog.DialogResult = DialogResult.OK;
                        };
                        answer.Start();
                        Field<TextBox>(form, "_searchBox").Text = "HASH.EXE";
                        // This value is added after the scan, so the key no longer matches what
                        // the grid holds.
                        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\Hash", writable: true))
                            key!.SetValue("Icon", "hash.exe,0");
                        var toggle = Field<Button>(form, "_toggleButton");
                        await Run(form, "ToggleSelectedItemAsync");
                        answer.Stop();
                        Assert.False(TestRegistry.IsDisabled(Registry.CurrentUser, @"*\shell\Hash"));
                        Assert.True(toggle.Enabled);
                        // The button keeps the label for an entry that is still enabled.
                        Assert.Equal("停用", toggle.Text);

                        // A rescan that replaces a running scan: only the newer one ends the busy
                        // state.
                        var refresh = Field<Button>(form, "_refreshButton");
                        var status = Field<ToolStripStatusLabel>(form, "_statusLabel");
                        var statusWhenFreed = new List<string>();
                        // Records the status text each time a busy state ends.
                        refresh.EnabledChanged += (_, _) =>
                        {
                            if (refresh.Enabled) statusWhenFreed.Add(status.Text);
                        };
                        // Deliberately not awaited yet, so the next call replaces a running scan.
                        var replaced = Run(form, "RefreshItemsAsync");
                        await Run(form, "RefreshItemsAsync");
                        await replaced;
                        // A single entry shows that the replaced scan ended without re-enabling
                        // the button.
                        Assert.Equal(new[] { "扫描完成 · 6 项" }, statusWhenFreed);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }

                    // Ending Application.Run lets the thread finish, whether the checks passed or
                    // failed.
                    form.Close();
                };
                form.Shown += (_, _) => timer.Start();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // The 60-second bound is longer than the 30-second grid deadline.
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the window did not close");
        // Rethrows with the original stack trace.
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// The first cell holds the display name.
    /// </summary>
    private static string[] Names(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[0].Value).ToArray();

    private static Task Run(MainForm form, string method) =>
        (Task)typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);

    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
}
