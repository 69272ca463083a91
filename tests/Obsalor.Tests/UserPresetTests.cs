/*
 * Checks ObsalorUserPresets, the store of burn styles kept as OBSALOR_BURN_PRESET nodes in .cfg
 * files under its Directory. It also checks ObsalorBurnStyle's conversion to and from those nodes
 * and the clipboard. Styles are compared field by field through reflection over every public field
 * of ObsalorBurnStyle, so a new field is covered without changing the cases. Store cases run in
 * the editor host and call Load to reread the folder from disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Obsalor;
using UnityEngine;
using Xunit;

public class UserPresetTests
{
    static readonly FieldInfo[] Fields = typeof(ObsalorBurnStyle).GetFields();
    /// <summary>
    /// Values keeps the same field order as Fields, so Assert.Equal compares two styles member by
    /// member.
    /// </summary>
    static object[] Values(ObsalorBurnStyle s) => Fields.Select(f => f.GetValue(s)).ToArray();
    static string Names() => string.Join(" ", ObsalorUserPresets.Names());
    static string Node(string body) => "OBSALOR_BURN_PRESET\n{\n" + body + "\n}\n";

    [Fact] // job 8
    public void StoreSavesLoadsFindsNamesDeletesAndTellsChanged()
    {
        Host.Editor();
        int changed = 0;
        Action count = () => changed++;
        // Changed fires on each Save, each Load and each successful Delete. The failed second
        // Delete adds none, which gives 2 + 2 + 1 = 5 below.
        ObsalorUserPresets.Changed += count;
        Assert.True(ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "b", sootR = 0.3f }));
        Assert.True(ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "a" }));
        // Names come back sorted, not in save order.
        Assert.Equal("a b", Names());
        ObsalorUserPresets.Load();
        Assert.Equal(("a b", 0.3f), (Names(), ObsalorUserPresets.Find("B").sootR));

        // Delete matches names case-insensitively, so "A" removes "a" and the second call finds
        // nothing.
        Assert.Equal((true, false), (ObsalorUserPresets.Delete("A"), ObsalorUserPresets.Delete("a")));
        ObsalorUserPresets.Load();
        ObsalorUserPresets.Changed -= count;
        Assert.Equal(("b", 5), (Names(), changed));

        // The file a preset came from is deleted, whatever its file name.
        File.WriteAllText(Path.Combine(ObsalorUserPresets.Directory, "Other.cfg"), Node("name = Mine"));
        ObsalorUserPresets.Load();
        Assert.True(ObsalorUserPresets.Delete("Mine"));
        ObsalorUserPresets.Load();
        Assert.Equal("b", Names());
    }

    [Fact]
    public void NodeKeysRoundTripMissingKeysTakeTheModuleDefaultsAndNamelessNodesAreNull()
    {
        var style = new ObsalorBurnStyle { name = "n", matte = false };
        for (int i = 0; i < Fields.Length; i++)
            if (Fields[i].FieldType == typeof(float)) Fields[i].SetValue(style, i + 0.5f);
        Assert.Equal(Values(style), Values(ObsalorBurnStyle.FromNode(style.ToNode())));

        // A fresh ModuleObsalorBurn gives the defaults that a node holding only a name must match.
        ObsalorBurnStyle module = ObsalorBurnStyle.From(new GameObject().AddComponent<ModuleObsalorBurn>(), "d");
        Assert.Equal(Values(module), Values(ObsalorBurnStyle.FromNode(ConfigNode.Parse(Node("name = d")))));

        // A node without a name gives null. So does a name made only of characters that CleanName
        // drops or trims.
        foreach (string body in new[] { "sootR = 1", "name = /\u0001 " })
            Assert.Null(ObsalorBurnStyle.FromNode(ConfigNode.Parse(Node(body))));
    }

    [Fact]
    public void CleanNameDropsForbiddenCharactersTrimsAndCuts()
    {
        string long45 = new string('a', 40) + " bcde";
        // The slash, tab and bell are dropped and the outer spaces trimmed. In the long case,
        // trimming the leading space leaves 39 a's, a space and bcde; cutting to 40 characters and
        // trimming the trailing space again leaves 39 a's.
        Assert.Equal(("", "ab c", new string('a', 39)),
            (ObsalorUserPresets.CleanName(null), ObsalorUserPresets.CleanName(" a/b\t c\u0007 "), ObsalorUserPresets.CleanName(" " + long45.Substring(1))));
    }

    [Fact]
    public void LoadSkipsDuplicateNamesAndUnreadableFiles()
    {
        Host.Editor();
        string dir = ObsalorUserPresets.Directory;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "a.cfg"), Node("name = Dup\nsootR = 0.1"));
        File.WriteAllText(Path.Combine(dir, "B.cfg"), Node("name = dUP\nsootR = 0.2"));
        File.WriteAllText(Path.Combine(dir, "c.cfg"), "not a preset");
        File.WriteAllText(Path.Combine(dir, "d.cfg"), Node("sootR = 0.3"));
        // A link that cannot be read as a preset file must be skipped without making Load fail.
        File.CreateSymbolicLink(Path.Combine(dir, "e.cfg"), "/proc/self/mem");
        ObsalorUserPresets.Load();
        // Dup and dUP clash case-insensitively, and the one from a.cfg is kept. The non-node,
        // nameless and unreadable files add nothing.
        Assert.Equal(("Dup", 0.1f), (Names(), ObsalorUserPresets.Find("dup").sootR));
    }

    [Fact]
    public void SaveReplacesANameThatDiffersOnlyInCase()
    {
        Host.Editor();
        ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "Foo", sootR = 0.1f });
        ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "FOO", sootR = 0.2f });
        // The later save replaces the earlier entry, and its spelling wins.
        Assert.Equal(("FOO", 0.2f), (Names(), ObsalorUserPresets.Find("foo").sootR));
    }

    [Fact] // job 9
    public void ClipboardCopyThenPaste()
    {
        var style = new ObsalorBurnStyle { name = "Clip", sootG = 0.2f, tileStyle = 2f, matte = true };
        ObsalorUserPresets.CopyToClipboard(style);
        Assert.Equal(Values(style), Values(ObsalorUserPresets.FromClipboard()));
    }

    [Fact]
    public void ClipboardTakesAWrappedNodeAndRefusesOtherText()
    {
        // A preset node wrapped inside another node is found. A value named like the node and
        // plain text both give null.
        foreach (var (text, name) in new[] { ("W\n{\n" + Node("name = In") + "}", "In"), ("OBSALOR_BURN_PRESET = x", null), ("hello", null) })
        {
            GUIUtility.systemCopyBuffer = text;
            Assert.Equal(name, ObsalorUserPresets.FromClipboard()?.name);
        }
    }

    [Fact] // job 10
    public void OpenFolderMakesTheFolderAndOpensItsUrl()
    {
        Host.Editor();
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        ObsalorUserPresets.OpenFolder();
        Console.SetOut(console);
        // The presets folder lies under the GameData tree of Host.Root.
        string dir = Path.GetFullPath(Path.Combine(Host.Root, "GameData/Obsalor/PluginData/Presets/"));
        Assert.True(Directory.Exists(dir));
        // OpenURL calls show up on the console. The pattern accepts any number of slashes after
        // file: and then the path without its leading slash.
        Assert.Matches("^\\[OpenURL\\] file:///+" + Regex.Escape(dir.TrimStart('/')) + "\\s*$", log.ToString());
    }
}
