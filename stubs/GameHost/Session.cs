// The host's game-session commands (stand-in for a player at the game, not the real game): the
// galaxy-select screen and the start of a new game, the game's tick on every frame, keys, the
// language, the sandbox tools flag and the game's history and package as they stand.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public sealed partial class Host
    {
        UIGalaxySelect galaxySelect;
        GameClock clock;

        /// <summary>galaxy [SEED [STARS]]: opens the galaxy-select screen (built on first use, as the
        /// menu scene holds it); a seed (and star count) typed in previews that galaxy.</summary>
        void Cmd_galaxy(string[] words)
        {
            if (galaxySelect == null)
                galaxySelect = BuildGalaxySelect();
            galaxySelect._Open();
            if (words.Length > 1)
            {
                galaxySelect.gameDesc.galaxySeed = int.Parse(words[1]);
                if (words.Length > 2)
                    galaxySelect.gameDesc.starCount = int.Parse(words[2]);
                galaxySelect.galaxy = UniverseGen.CreateGalaxy(galaxySelect.gameDesc);
                galaxySelect.UpdateUIDisplay(galaxySelect.galaxy);
            }
            GalaxyData g = galaxySelect.galaxy;
            Out.WriteLine("galaxy-select: seed=" + galaxySelect.seedInput.text + " stars=" + g.starCount
                + " black holes=" + g.stars.Count(s => s.type == EStarType.BlackHole)
                + " neutron stars=" + g.stars.Count(s => s.type == EStarType.NeutronStar));
            foreach (Text text in galaxySelect.GetComponentsInChildren<Text>(true).Where(t => t.gameObject.activeInHierarchy && t != galaxySelect.seedInput))
                Out.WriteLine("  " + text.name + ": " + text.text);
        }

        /// <summary>The galaxy-select screen's tree: a canvas, the window, its start button and seed
        /// field.</summary>
        static UIGalaxySelect BuildGalaxySelect()
        {
            var canvas = new GameObject("Galaxy Select Canvas", typeof(RectTransform), typeof(Canvas));
            var window = new GameObject("Galaxy Select", typeof(RectTransform));
            window.transform.SetParent(canvas.transform, false);
            UIGalaxySelect screen = window.AddComponent<UIGalaxySelect>();
            var start = new GameObject("start-button", typeof(RectTransform), typeof(Button));
            start.transform.SetParent(window.transform, false);
            var label = new GameObject("start-text", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(start.transform, false);
            screen.startButtonRect = (RectTransform)start.transform;
            screen.startButtonText = label.GetComponent<Text>();
            screen.startButtonText.font = new Font("menu");
            screen.startButtonText.text = "Start";
            var seed = new GameObject("seed-input", typeof(RectTransform), typeof(Text));
            seed.transform.SetParent(window.transform, false);
            screen.seedInput = seed.GetComponent<Text>();
            screen._Create();
            return screen;
        }

        /// <summary>faststart on|off: the galaxy-select screen's fast-start option.</summary>
        void Cmd_faststart(string[] words)
        {
            galaxySelect.gameDesc.isFastStartMode = words[1] == "on";
            Out.WriteLine("fast start: " + (galaxySelect.gameDesc.isFastStartMode ? "on" : "off"));
        }

        /// <summary>difficulty [Easy|Normal|Hard]: clicks the Astral difficulty button of the
        /// galaxy-select screen once, or until its caption names the mode.</summary>
        void Cmd_difficulty(string[] words)
        {
            GameObject button = galaxySelect.GetComponentsInChildren<RectTransform>(true).First(t => t.name == "astral-difficulty").gameObject;
            Text caption = button.transform.Find("caption").GetComponent<Text>();
            for (int i = 0; i < 3; i++)
            {
                button.GetComponent<Button>().onClick.Invoke();
                if (words.Length == 1 || caption.text.EndsWith(" " + words[1]))
                    break;
            }
            Out.WriteLine(caption.text);
        }

        /// <summary>start: the Start button of the galaxy-select screen (DSPGame.StartGame with the
        /// screen's game description). A start that was refused leaves the screen open.</summary>
        void Cmd_start(string[] words)
        {
            GameDesc desc = galaxySelect.gameDesc;
            int boxes = UIMessageBox.opened.Count;
            DSPGame.StartGame(desc);
            // The clock also ticks a game that a refusal box starts later (Start anyway).
            if (clock == null)
                clock = new GameObject("Game Clock").AddComponent<GameClock>();
            if (!GameMain.isRunning || GameMain.data.gameDesc != desc)
            {
                Out.WriteLine("start refused" + (UIMessageBox.opened.Count > boxes ? ": " + UIMessageBox.opened.Last().title : ""));
                return;
            }
            galaxySelect._Close();
            Cmd_game(words);
        }

        /// <summary>game: the running game (seed, tick, difficulty, birth planet, cruise speed).</summary>
        void Cmd_game(string[] words)
        {
            if (!GameMain.isRunning)
            {
                Out.WriteLine("game: none");
                return;
            }
            GameData data = GameMain.data;
            PlanetData birth = data.galaxy.PlanetById(data.galaxy.birthPlanetId);
            Out.WriteLine("game: seed=" + data.gameDesc.galaxySeed + " stars=" + data.galaxy.starCount + " fast start=" + data.gameDesc.isFastStartMode
                + " tick=" + GameMain.instance.timei + " factories=" + data.factoryCount + " birth planet=" + birth.id
                + " sandbox tools=" + GameMain.sandboxToolsEnabled + " cruise=" + data.mainPlayer.mecha.maxSailSpeed);
        }

        /// <summary>planet ID: loads the planet as the game does when the player reaches it (its
        /// terrain and veins, then its factory), makes it the local planet and shows its veins by
        /// type: nodes and amount.</summary>
        void Cmd_planet(string[] words)
        {
            PlanetData planet = GameMain.galaxy.PlanetById(int.Parse(words[1]));
            while (!PlanetModelingManager.LoadingPlanetFactoryMain(planet))
            {
            }
            GameMain.data.localPlanet = planet;
            var veins = planet.factory.veinPool.Take(planet.factory.veinCursor).Where((v, i) => i > 0 && v.id == i);
            Out.WriteLine("planet " + planet.id + " (" + planet.type + "): " + string.Join(", ", veins.GroupBy(v => (int)v.type).OrderBy(g => g.Key)
                .Select(g => "vein " + g.Key + ": " + g.Count() + " nodes, amount " + g.Sum(v => (long)v.amount))));
        }

        /// <summary>box: lists the open message boxes; box N clicks button N of the newest.</summary>
        void Cmd_box(string[] words)
        {
            if (words.Length > 1)
            {
                UIMessageBox box = UIMessageBox.opened.Last();
                Out.WriteLine("clicked " + (words[1] == "1" ? box.button1Text : box.button2Text));
                if (words[1] == "1")
                    box.OnButton1Click();
                else
                    box.OnButton2Click();
            }
            foreach (UIMessageBox box in UIMessageBox.opened)
                Out.WriteLine("message box: " + box.title + " [" + box.button1Text + (box.button2Text == null ? "" : "|" + box.button2Text) + "]");
        }

        /// <summary>package: the player's package, item×count (over all its slots).</summary>
        void Cmd_package(string[] words)
        {
            var used = GameMain.mainPlayer.package.grids.Where(g => g.itemId > 0 && g.count > 0);
            Out.WriteLine("package: " + string.Join(" ", used.GroupBy(g => g.itemId).Select(g => g.Key + "x" + g.Sum(x => x.count))));
        }

        /// <summary>history key K | tech TECH [LEVEL [researched]] | research TECH | recipe RECIPE:
        /// registers a feature key; shows a tech's state, or first sets it to a level as a save holds
        /// it (no unlocks applied); researches a tech to its last level as the game does (its unlocks
        /// applied); shows whether a recipe is unlocked.</summary>
        void Cmd_history(string[] words)
        {
            GameHistoryData history = GameMain.history;
            int id = int.Parse(words[2]);
            switch (words[1])
            {
                case "key":
                    history.RegFeatureKey(id);
                    Out.WriteLine("feature key " + id + ": registered");
                    return;
                case "recipe":
                    Out.WriteLine("recipe " + id + ": " + (history.RecipeUnlocked(id) ? "unlocked" : "locked"));
                    return;
                case "research":
                    while (!history.TechUnlocked(id, true))
                        history.UnlockTechUnlimited(id, true);
                    break;
                case "tech" when words.Length > 3:
                    TechProto proto = LDB.techs.Select(id);
                    int level = int.Parse(words[3]);
                    long hash = proto.GetHashNeeded(level);
                    bool done = words.Length > 4 && words[4] == "researched";
                    history.techStates[id] = new TechState(done, level, proto.MaxLevel, done ? hash : 0L, hash, 0);
                    break;
            }
            TechState state = history.TechState(id);
            Out.WriteLine("tech " + id + ": " + (state.unlocked ? "researched" : "not researched") + " level=" + state.curLevel + "/" + state.maxLevel
                + " hash=" + state.hashUploaded + "/" + state.hashNeeded);
        }

        /// <summary>sandbox on|off: the game's sandbox tools flag.</summary>
        void Cmd_sandbox(string[] words)
        {
            GameMain.sandboxToolsEnabled = words[1] == "on";
            Out.WriteLine("sandbox tools: " + (GameMain.sandboxToolsEnabled ? "on" : "off"));
        }

        /// <summary>key NAME: the key goes down in the next frame, which runs.</summary>
        void Cmd_key(string[] words)
        {
            Input.PressKey(Enum.Parse<KeyCode>(words[1]));
            Frames(1);
        }

        /// <summary>language en|zh|es|LCID: switches the game's language.</summary>
        void Cmd_language(string[] words)
        {
            int lcid = words[1] switch { "en" => 1033, "zh" => 2052, "es" => 3082, _ => int.Parse(words[1]) };
            Localization.SwitchLanguage(lcid);
            Out.WriteLine("language: " + Localization.CurrentLanguageLCID);
        }
    }

    /// <summary>The engine's fixed step for the game: while a game runs, each frame ticks it once
    /// (GameMain.FixedUpdate: the game data, its factories and the player).</summary>
    public sealed class GameClock : MonoBehaviour
    {
        void Update()
        {
            if (GameMain.instance != null)
                GameMain.instance.FixedUpdate();
        }
    }
}
