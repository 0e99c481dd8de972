/*
 * These tests drive the plug-in through the example's World. Each test points the working
 * directory at a fresh temporary folder and writes the config file there. Load then builds a
 * World, and Do feeds it action strings. The constructor redirects Console output into a
 * StringWriter, and both helpers clear it first, so each returns only what its own step printed.
 * Dispose puts the console back and disposes the world.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using ValheimChestNaming.Example;
using Xunit;

// The game's state is static, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimChestNaming.Tests
{
    /// <summary>Each test loads the plug-in into the example's world and plays a player's actions.</summary>
    public class ChestNamingTests : IDisposable
    {
        /// <summary>
        /// The hover text the game alone prints for chest1; tests append the key hint line or
        /// expect it repeated once per action.
        /// </summary>
        private const string Chest1 = "hover: Wood chest\n[E] Open\n";
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        private World _world;

        public ChestNamingTests()
        {
            // A new temporary directory per test instance means the relative BepInEx/config path
            // written by Load never picks up another test's config.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            _world?.Dispose();
            Console.SetOut(_console);
        }

        /// <summary>Loads the plug-in with these config file lines; returns what the load printed.</summary>
        private string Load(string config = "")
        {
            // Disposing the old world first lets a test reload with another config without two
            // worlds alive at once.
            _world?.Dispose();
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/SelvaVia.ValheimChestNaming.cfg", config);
            // Clearing before constructing the World makes the returned text just the load's log,
            // where the loading test looks for the diag lines.
            _out.GetStringBuilder().Clear();
            _world = new World();
            return _out.ToString();
        }

        private string Do(params string[] actions)
        {
            _out.GetStringBuilder().Clear();
            // Actions run in order on the same world, so "press n" then "type …" act on the dialog
            // the earlier step opened.
            foreach (string action in actions) _world.Do(action);
            return _out.ToString();
        }

        /// <summary>
        /// Regex.Escape makes part match literally; matches don't overlap, so Count("aaa", "aa") is
        /// 1.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void Loading_PatchesEveryTargetAndRegistersTheKey()
        {
            string log = Load();
            foreach (string target in new[] { "Container.GetHoverText", "Container.GetHoverName", "InventoryGui.UpdateContainer",
                                              "InventoryGui.Update", "ZInput.Reset" })
                Assert.Contains("[diag] " + target + ": prefix=0, postfix=1", log);
            Assert.Contains("[diag] KeyboardMouseSettings.SetupKeys: prefix=1, postfix=0", log);
            // Reads the private m_buttons table through Harmony's reflection helper to prove the
            // key was registered under "ChestNaming".
            var buttons = (IDictionary)AccessTools.Field(typeof(ZInput), "m_buttons").GetValue(ZInput.instance);
            Assert.True(buttons.Contains("ChestNaming"));
        }

        [Fact]
        public void RenamingWhileLooking_StoresTheNameAndShowsIt()
        {
            Load();
            string seen = Do("look chest1", "press n", "type Ore box", "press n");
            // With no CharacterLimit set the dialog opens empty with limit 30; after naming, the
            // hover shows the name instead of "Wood chest" and gains the hint.
            Assert.Contains("dialog: Rename container | text:  | limit: 30\n[Center] Container named \"Ore box\"\n" +
                            "hover: Ore box\n[E] Open\n[N] Rename container\n", seen);
            // Pressing N a second time reopens the dialog prefilled with the stored name.
            Assert.EndsWith("dialog: Rename container | text: Ore box | limit: 30\n", seen);
            Assert.Equal("Ore box", _world.Find("chest1").GetHoverName());
        }

        [Fact]
        public void RenamingInsideTheOpenChest_ShowsTheNameInTheTitle()
        {
            Load();
            Assert.EndsWith("[Center] Container named \"Ore box\"\ntitle: Ore box\n", Do("open chest1", "press n", "type Ore box"));
        }

        [Fact]
        public void BlankEntry_ClearsTheName()
        {
            Load();
            // Text made only of spaces, entered after a name exists, counts as blank and removes
            // the name.
            string seen = Do("look chest1", "press n", "type Ore box", "press n", "type   ");
            Assert.EndsWith("[Center] Container name cleared\n" + Chest1 + "[N] Rename container\n", seen);
        }

        [Fact]
        public void HoverHint_ShowsTheBoundKeyUnlessTurnedOff()
        {
            Load();
            Assert.Equal(Chest1 + "[N] Rename container\n", Do("look chest1"));
            // With ShowHoverHint off the [N] line disappears, yet the key still renames, as the
            // next assertion shows.
            Load("[General]\nShowHoverHint = false");
            Assert.Equal(Chest1, Do("look chest1"));
            Assert.Contains("hover: Ore box\n[E] Open\n", Do("press n", "type Ore box"));
        }

        [Fact]
        public void Title_KeepsTheGamesNameWhenTurnedOff()
        {
            Load("[General]\nShowInContainerTitle = false");
            Assert.Contains("hover: Ore box", Do("look chest1", "press n", "type Ore box"));
            Assert.Equal("title: Wood chest\n", Do("open chest1"));
        }

        [Fact]
        public void ChestInAnotherPlayersWard_IsRefusedUnlessAccessIsNotRequired()
        {
            Load();
            string seen = Do("look chest2", "press n", "type Mine");
            // chest2 is refused: both a log line and a centre message appear, and the hover keeps
            // the game's name.
            Assert.Contains("拒绝改名", seen);
            Assert.Contains("[Center] Rename failed: no permission or container is gone\nhover: Reinforced chest\n", seen);
            Load("[General]\nRequireAccess = false");
            Assert.Contains("hover: Mine\n", Do("look chest2", "press n", "type Mine"));
        }

        [Fact]
        public void CharacterLimit_LimitsTheDialogAndCutsTheTrimmedName()
        {
            Load("[General]\nCharacterLimit = 0");
            string seen = Do("look chest1", "press n", "type   Chest");
            // The dialog reports limit 0, yet the stored name is "C": "   Chest" is trimmed, then
            // cut to one character.
            Assert.Contains("limit: 0\n[Center] Container named \"C\"\nhover: C\n", seen);
        }

        [Fact]
        public void Disabled_LeavesTheGameAsItIs()
        {
            Load("[General]\nEnabled = false");
            // Disabled, N adds nothing, so the same hover text is simply printed once per action.
            Assert.Equal(Chest1 + Chest1, Do("look chest1", "press n"));
            Assert.Equal("title: Wood chest\ntitle: Wood chest\n", Do("open chest1", "press n"));
        }

        [Fact]
        public void SettingsRow_IsAddedOnceAfterAutoPickupAndTheKeyComesBackAfterReset()
        {
            Load();
            string seen = Do("settings", "settings");
            const string rows = "key: Use = E\nkey: Auto pickup = V\nkey: Rename container = N\nkey: Inventory = TAB\n";
            // Opening settings twice prints the four rows each time, with the rename row right
            // after Auto pickup, while the injection log line appears only once.
            Assert.EndsWith(rows + rows, seen);
            Assert.Equal(1, Count(seen, "已注入设置页按键行"));

            _out.GetStringBuilder().Clear();
            // Calling Reset directly checks that the plug-in re-registers its key exactly once and
            // that N still opens the dialog.
            ZInput.instance.Reset();
            Assert.Equal(1, Count(_out.ToString(), "已注册按键 ChestNaming"));
            Assert.Contains("dialog: Rename container", Do("look chest1", "press n"));
        }

        [Fact]
        public void Texts_FollowTheGamesLanguage()
        {
            Load();
            // Switching language first prints an empty hover; afterwards the hint and dialog title
            // come in Chinese while the game's own lines stay unchanged.
            Assert.Equal("hover: \nhover: Wood chest\n[E] Open\n[N] 重命名箱子\ndialog: 重命名箱子 | text:  | limit: 30\n",
                Do("lang Chinese", "look chest1", "press n"));
            Assert.Contains("[Center] 箱子已命名为「矿石」", Do("type 矿石"));
            Assert.Contains("[Center] Container named \"Ore box\"", Do("lang English", "press n", "type Ore box"));
        }

        [Fact]
        public void Unload_GivesBackTheGamesHoverText()
        {
            Load();
            Do("look chest1", "press n", "type Ore box");
            // After unload the stored name no longer shows and N adds nothing to the output.
            Assert.Equal(Chest1 + Chest1, Do("unload", "press n"));
        }

        [Fact]
        public void DebugLogging_LogsTheRenameOnlyWhenOn()
        {
            Load();
            // Without DebugLogging the rename leaves no log line; the second load turns it on.
            Assert.DoesNotContain("已写入名字", Do("look chest1", "press n", "type Ore box"));
            Load("[Diagnostics]\nDebugLogging = true");
            Assert.Contains("[ChestNaming] 已写入名字：'Ore box'", Do("look chest1", "press n", "type Ore box"));
        }
    }
}
