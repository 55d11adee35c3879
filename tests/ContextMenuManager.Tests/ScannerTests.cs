/*
 * Checks how RegistryMenuScanner classifies registrations and the static helpers behind it:
 * display-name resolution, command-target parsing and the object-type filter. The scan test builds
 * one item of each shape across HKCU and HKLM. It then compares kind, state, object-type label and
 * scope.
 */
using System;
using System.Linq;
using ContextMenuManager.Models;
using ContextMenuManager.Services;
using Microsoft.Win32;
using Xunit;

namespace ContextMenuManager.Tests;

public sealed class ScannerTests
{
    [Fact]
    public void ListsVerbsCascadesAndHandlersWithTheirKindStateAndName()
    {
        using var registry = new TestRegistry();
        // The MUIVerb is a resource reference, so the name falls back to the default value.
        TestRegistry.AddVerb(Registry.CurrentUser, @"*\shell\Edit", "notepad.exe \"%1\"", ("MUIVerb", "@shell32.dll,-8506"), ("", "编辑"));
        // No command plus SubCommands makes a cascade.
        TestRegistry.AddVerb(Registry.CurrentUser, @"Directory\shell\Tools", null, ("MUIVerb", "工具"), ("SubCommands", ""));
        // Registered in HKLM with LegacyDisable, so it counts for all users and is disabled
        // externally.
        TestRegistry.AddVerb(Registry.LocalMachine, @"Folder\shell\Sync", "sync.exe", ("MUIVerb", "同步"), ("LegacyDisable", ""));
        // A quoted absolute path to a file that does not exist gives MissingTarget.
        TestRegistry.AddVerb(Registry.CurrentUser, @"Directory\Background\shell\Term", "\"C:\\Missing\\term.exe\" -d \"%V\"", ("", "终端"));
        const string clsid = "{0D2E74C4-3C34-4F23-9B5C-7B1A0A0F7B11}";
        // The handler's default value is a CLSID. Its name comes from the CLSID's default value
        // and its target from InprocServer32.
        TestRegistry.AddVerb(Registry.CurrentUser, @"*\shellex\ContextMenuHandlers\Zipper", null, ("", clsid));
        TestRegistry.AddVerb(Registry.CurrentUser, @"CLSID\" + clsid, null, ("", "压缩扩展"));
        TestRegistry.AddVerb(Registry.CurrentUser, @"CLSID\" + clsid + @"\InprocServer32", null, ("", @"C:\Missing\zipper.dll"));

        // Keeps only 64-bit view entries so that each name is a unique dictionary key.
        var items = registry.Scan().Where(item => item.RegistryView == RegistryView.Registry64).ToDictionary(item => item.Name);

        // Five entries from seven keys: the CLSID keys are not listed on their own.
        Assert.Equal(5, items.Count);
        Assert.Equal((MenuRegistrationKind.StaticVerb, MenuState.Enabled, "所有文件", MenuScope.CurrentUser), Describe(items["编辑"]));
        Assert.Equal("notepad.exe \"%1\"", items["编辑"].Command);
        Assert.True(items["编辑"].CanToggleNow);
        Assert.Equal((MenuRegistrationKind.Cascade, MenuState.Enabled, "文件夹", MenuScope.CurrentUser), Describe(items["工具"]));
        Assert.Equal((MenuRegistrationKind.StaticVerb, MenuState.DisabledExternally, "文件夹对象", MenuScope.AllUsers), Describe(items["同步"]));
        Assert.Equal((MenuRegistrationKind.StaticVerb, MenuState.MissingTarget, "文件夹空白处", MenuScope.CurrentUser), Describe(items["终端"]));
        Assert.Equal((MenuRegistrationKind.ClassicComHandler, MenuState.MissingTarget, "所有文件", MenuScope.CurrentUser), Describe(items["压缩扩展"]));
        Assert.Equal(clsid, items["压缩扩展"].Clsid);
        Assert.False(items["压缩扩展"].CanToggleNow);
    }

    [Fact]
    public void NamesSkipBlanksAndResourceReferences()
    {
        // Candidates are tried in order, and blank values and "@" resource references are skipped.
        Assert.Equal("打开", ShellDisplayNameResolver.Resolve("打开", "默认", "verb"));
        Assert.Equal("默认", ShellDisplayNameResolver.Resolve("@shell32.dll,-1", "默认", "verb"));
        Assert.Equal("verb", ShellDisplayNameResolver.Resolve(" ", "@res.dll,-2", "verb"));
        Assert.Equal("本地名", ShellDisplayNameResolver.ResolveComponent("本地名", "默认", @"C:\x\ext.dll", "Handler"));
        Assert.Equal("默认", ShellDisplayNameResolver.ResolveComponent("@ext.dll,-1", "默认", @"C:\x\ext.dll", "Handler"));
        // With no names, the DLL's file name without its extension is used; the dot in the folder
        // does not affect it.
        Assert.Equal("ext", ShellDisplayNameResolver.ResolveComponent(null, "", @"C:\x.y\ext.dll", "Handler"));
        Assert.Equal("Handler", ShellDisplayNameResolver.ResolveComponent(null, null, null, "Handler"));
    }

    [Fact]
    public void FindsTheCommandTargetAndTellsAbsolutePaths()
    {
        // Sets a process variable for the expansion case below.
        Environment.SetEnvironmentVariable("CMM_TOOLS", @"C:\Program Files\Tools");
        Assert.Equal(@"C:\Program Files\App\app.exe", CommandTargetInspector.GetTarget("  \"C:\\Program Files\\App\\app.exe\" \"%1\""));
        // Without quotes the target ends at the first space.
        Assert.Equal(@"C:\Tools\app.exe", CommandTargetInspector.GetTarget(@"C:\Tools\app.exe %1"));
        // The variable is expanded before splitting, so the space inside "Program Files" stays
        // part of the target.
        Assert.Equal(@"C:\Program Files\Tools\t.exe", CommandTargetInspector.GetTarget(@"%CMM_TOOLS%\t.exe /x"));
        Assert.Equal("notepad.exe", CommandTargetInspector.GetTarget("notepad.exe"));
        Assert.Null(CommandTargetInspector.GetTarget("   "));

        Assert.True(CommandTargetInspector.IsAbsoluteWindowsPath(@"d:\a.exe"));
        Assert.True(CommandTargetInspector.IsAbsoluteWindowsPath(@"\\server\share\a.exe"));
        Assert.False(CommandTargetInspector.IsAbsoluteWindowsPath("notepad.exe"));
        // Drive-relative paths and a non-letter drive are not absolute.
        Assert.False(CommandTargetInspector.IsAbsoluteWindowsPath(@"C:a.exe"));
        Assert.False(CommandTargetInspector.IsAbsoluteWindowsPath(@"1:\a.exe"));
    }

    [Fact]
    public void ObjectTypeFilterMatchesAllOrTheSelectedLabel()
    {
        var item = new ContextMenuItem("id", "n", MenuRegistrationKind.StaticVerb, "文件夹", MenuScope.CurrentUser, RegistryView.Registry64,
            @"Software\Classes\Directory\shell\n", null, null, null, null, "", MenuState.Enabled, true, null);

        // Null and the "all objects" label match everything. Otherwise only the exact label
        // matches, so a longer label beginning with the same text is rejected.
        Assert.True(ContextMenuFilter.MatchesObjectType(item, null));
        Assert.True(ContextMenuFilter.MatchesObjectType(item, "全部对象"));
        Assert.True(ContextMenuFilter.MatchesObjectType(item, "文件夹"));
        Assert.False(ContextMenuFilter.MatchesObjectType(item, "文件夹对象"));
    }

    private static (MenuRegistrationKind, MenuState, string, MenuScope) Describe(ContextMenuItem item) =>
        (item.Kind, item.State, item.ObjectType, item.Scope);
}
