// The host's save and load commands (stand-in for the game's save files, not the real format). A
// save FILE (under RUN/saves) holds the game description, the tick, the history, the player's
// package and each factory through the game stand-in's Export/Import; the mods' sections sit next
// to it in FILE.mods (DSPModSave). Loading imports the Preload sections, then the game, then the
// Postload sections; a section a mod refuses stops the load with a message. Also `place`, a
// machine on the birth planet, and `factory`, the machines there.
using System;
using System.IO;
using System.Linq;
using crecheng.DSPModSave;
using UnityEngine;

namespace GameHost
{
    public sealed partial class Host
    {
        string SavePath(string name) => Path.Combine(RunDir, "saves", name);

        /// <summary>save FILE: writes the running game and the mods' sections.</summary>
        void Cmd_save(string[] words)
        {
            string path = SavePath(words[1]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            GameData data = GameMain.data;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(data.gameDesc.galaxySeed);
                w.Write(data.gameDesc.starCount);
                w.Write(data.gameDesc.isFastStartMode);
                w.Write(GameMain.instance.timei);
                GameHistoryData history = data.history;
                w.Write(history.techStates.Count);
                foreach (var pair in history.techStates)
                {
                    TechState s = pair.Value;
                    w.Write(pair.Key);
                    w.Write(s.unlocked);
                    w.Write(s.curLevel);
                    w.Write(s.maxLevel);
                    w.Write(s.hashUploaded);
                    w.Write(s.hashNeeded);
                    w.Write(s.uPointPerHash);
                    w.Write(s.unlockTick);
                }
                foreach (var ids in new[] { history.recipeUnlocked, history.featureKeys })
                {
                    w.Write(ids.Count);
                    foreach (int id in ids)
                        w.Write(id);
                }
                foreach (int tech in history.techQueue)
                    w.Write(tech);
                data.mainPlayer.package.Export(w);
                w.Write(data.factoryCount);
                for (int i = 0; i < data.factoryCount; i++)
                {
                    w.Write(data.factories[i].planet.id);
                    data.factories[i].Export(w);
                }
                w.Write(data.localPlanet == null ? 0 : data.localPlanet.id);
            }
            ModSaveFile.Save(path + ".mods");
            Out.WriteLine("saved " + words[1] + ": tick=" + GameMain.instance.timei + " factories=" + data.factoryCount);
        }

        /// <summary>load FILE: the Preload sections, the game data into a new game, the Postload
        /// sections. A mod that refuses its section stops the load, and the game before it goes on.</summary>
        void Cmd_load(string[] words)
        {
            string path = SavePath(words[1]);
            GameData before = GameMain.data;
            var data = new GameData { statistics = new GameStatData(), spaceSector = new SpaceSector() };
            GameMain.data = data;
            try
            {
                ModSaveFile.Load(path + ".mods", LoadOrder.Preload);
            }
            catch (InvalidDataException e)
            {
                GameMain.data = before;
                Out.WriteLine("load refused: " + e.GetType().Name + ": " + e.Message);
                return;
            }
            long tick;
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                data.gameDesc = new GameDesc { galaxySeed = r.ReadInt32(), starCount = r.ReadInt32(), isFastStartMode = r.ReadBoolean() };
                tick = r.ReadInt64();
                data.history = new GameHistoryData { gameData = data };
                for (int i = r.ReadInt32(); i > 0; i--)
                {
                    int id = r.ReadInt32();
                    data.history.techStates[id] = new TechState(r.ReadBoolean(), r.ReadInt32(), r.ReadInt32(), r.ReadInt64(), r.ReadInt64(), r.ReadInt32()) { unlockTick = r.ReadInt64() };
                }
                foreach (var ids in new[] { data.history.recipeUnlocked, data.history.featureKeys })
                {
                    for (int i = r.ReadInt32(); i > 0; i--)
                        ids.Add(r.ReadInt32());
                }
                for (int i = 0; i < data.history.techQueue.Length; i++)
                {
                    int tech = r.ReadInt32();
                    if (tech > 0)
                        data.history.EnqueueTech(tech);
                }
                data.galaxy = UniverseGen.CreateGalaxy(data.gameDesc);
                data.mainPlayer = Player.Create(data);
                data.mainPlayer.package.Import(r);
                data.factoryCount = r.ReadInt32();
                data.factories = new PlanetFactory[data.galaxy.starCount * 8 + 8];
                for (int i = 0; i < data.factoryCount; i++)
                {
                    PlanetData planet = data.galaxy.PlanetById(r.ReadInt32());
                    var factory = new PlanetFactory { planet = planet };
                    planet.factory = factory;
                    planet.factoryLoaded = true;
                    data.factories[i] = factory;
                    factory.Import(i, data, r);
                }
                data.localPlanet = data.galaxy.PlanetById(r.ReadInt32());
            }
            DSPGame.GameDesc = data.gameDesc;
            if (GameMain.instance == null)
                GameMain.instance = new GameMain();
            GameMain.instance.timei = tick;
            GameMain.isRunning = true;
            if (clock == null)
                clock = new GameObject("Game Clock").AddComponent<GameClock>();
            ModSaveFile.Load(path + ".mods", LoadOrder.Postload);
            Out.WriteLine("loaded " + words[1]);
            Cmd_game(words);
        }

        /// <summary>place ITEM RECIPE: builds a machine of the item on the birth planet (its entity,
        /// power consumer and assembler, then the assembler's SetRecipe) and lists the machines.</summary>
        void Cmd_place(string[] words)
        {
            PlanetFactory factory = GameMain.data.localLoadedPlanetFactory;
            ItemProto item = LDB.items.Select(int.Parse(words[1]));
            PrefabDesc desc = item.prefabDesc;
            int entity = factory.entityCursor++;
            if (entity >= factory.entityPool.Length)
            {
                Array.Resize(ref factory.entityPool, entity * 2);
                Array.Resize(ref factory.entitySignPool, entity * 2);
            }
            FactorySystem system = factory.factorySystem;
            PowerSystem power = factory.powerSystem;
            int assembler = system.assemblerCursor++, consumer = power.consumerCursor++;
            if (assembler >= system.assemblerPool.Length)
                Array.Resize(ref system.assemblerPool, assembler * 2);
            if (consumer >= power.consumerPool.Length)
                Array.Resize(ref power.consumerPool, consumer * 2);
            factory.entityPool[entity] = new EntityData { id = entity, protoId = (short)item.ID, modelIndex = (short)item.ModelIndex, assemblerId = assembler, powerConId = consumer };
            power.consumerPool[consumer] = new PowerConsumerComponent { id = consumer, entityId = entity, workEnergyPerTick = desc.workEnergyPerTick, idleEnergyPerTick = desc.idleEnergyPerTick };
            system.assemblerPool[assembler] = new AssemblerComponent { id = assembler, entityId = entity, speed = desc.assemblerSpeed };
            system.assemblerPool[assembler].SetRecipe(int.Parse(words[2]), factory.entitySignPool);
            Cmd_factory(words);
        }

        /// <summary>factory: the birth planet's machines: item, recipe, speed, power, inputs with
        /// their served counts, products made.</summary>
        void Cmd_factory(string[] words)
        {
            PlanetFactory factory = GameMain.data.localLoadedPlanetFactory;
            for (int i = 1; i < factory.factorySystem.assemblerCursor; i++)
            {
                AssemblerComponent a = factory.factorySystem.assemblerPool[i];
                EntityData e = factory.entityPool[a.entityId];
                PowerConsumerComponent c = factory.powerSystem.consumerPool[e.powerConId];
                Out.WriteLine("assembler " + a.id + ": item=" + e.protoId + " recipe=" + a.recipeId + " speed=" + a.speed + " power=" + c.workEnergyPerTick
                    + " inputs=" + string.Join(",", (a.requires ?? new int[0]).Select((id, k) => id + "x" + a.served[k])) + " produced=" + string.Join(",", a.produced ?? new int[0]));
            }
        }
    }
}
