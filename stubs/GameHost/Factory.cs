// The host's building commands (stand-in for a player building on the birth planet, not the real
// game): labs, stations, belt paths and a storage placed as the game places them; setting
// a recipe, inserting items, upgrading or damaging a building; hand-crafting, sailing, an item's
// tip values and the milestones reached. Each frame then runs the game's own methods on them.
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GameHost
{
    public sealed partial class Host
    {
        StorageComponent storage;

        static PlanetFactory Factory => GameMain.data.localLoadedPlanetFactory;

        /// <summary>The next slot of a pool, grown when full.</summary>
        static int Slot<T>(ref T[] pool, ref int cursor)
        {
            int slot = cursor++;
            if (slot >= pool.Length)
                Array.Resize(ref pool, slot * 2);
            return slot;
        }

        /// <summary>A building of the item at pos: its entity, power consumer and combat stat (full
        /// HP).</summary>
        static int Build(PlanetFactory factory, ItemProto item, Vector3 pos)
        {
            int entity = factory.entityCursor;
            Slot(ref factory.entityPool, ref factory.entityCursor);
            if (entity >= factory.entitySignPool.Length)
                Array.Resize(ref factory.entitySignPool, factory.entityPool.Length);
            PowerSystem power = factory.powerSystem;
            int consumer = Slot(ref power.consumerPool, ref power.consumerCursor);
            PrefabDesc desc = item.prefabDesc ?? new PrefabDesc();
            power.consumerPool[consumer] = new PowerConsumerComponent { id = consumer, entityId = entity, workEnergyPerTick = desc.workEnergyPerTick, idleEnergyPerTick = desc.idleEnergyPerTick };
            DataPool<CombatStat> stats = GameMain.data.spaceSector.skillSystem.combatStats;
            int stat = Slot(ref stats.buffer, ref stats.cursor);
            stats.buffer[stat] = new CombatStat { id = stat, hp = item.HpMax, hpMax = item.HpMax };
            factory.entityPool[entity] = new EntityData { id = entity, protoId = (short)item.ID, modelIndex = (short)item.ModelIndex, pos = pos, powerConId = consumer, combatStatId = stat };
            return entity;
        }

        /// <summary>laboratory research TECH | laboratory produce RECIPE: builds a lab (item 2901) researching the
        /// tech (queued as the current research) or making the recipe.</summary>
        void Cmd_laboratory(string[] words)
        {
            PlanetFactory factory = Factory;
            int entity = Build(factory, LDB.items.Select(2901), Vector3.zero);
            FactorySystem system = factory.factorySystem;
            int lab = Slot(ref system.labPool, ref system.labCursor);
            factory.entityPool[entity].labId = lab;
            system.labPool[lab] = new LabComponent { id = lab, entityId = entity };
            bool research = words[1] == "research";
            int id = int.Parse(words[2]);
            if (research && GameMain.history.CanEnqueueTech(id))
                GameMain.history.EnqueueTech(id);
            system.labPool[lab].SetFunction(research, research ? 0 : id, research ? id : 0, factory.entitySignPool);
            ShowEntity(entity);
        }

        /// <summary>station stellar|planetary X: builds a logistics station (interstellar or
        /// planetary) X planet radii from the planet's reference point along one axis, with 10 idle
        /// drones and 10 MJ; station ID trip DIST: the energy of a vessel trip over DIST.</summary>
        void Cmd_station(string[] words)
        {
            PlanetFactory factory = Factory;
            PlanetTransport transport = factory.transport;
            if (words[2] == "trip")
            {
                Out.WriteLine("station " + words[1] + ": trip energy=" + transport.stationPool[int.Parse(words[1])].CalcTripEnergyCost(double.Parse(words[3]), 400f, false));
                return;
            }
            bool stellar = words[1] == "stellar";
            var pos = new Vector3(float.Parse(words[2]) * factory.planet.radius, 0f, 0f);
            int entity = Build(factory, LDB.items.Select(stellar ? 2104 : 2103), pos);
            int station = Slot(ref transport.stationPool, ref transport.stationCursor);
            factory.entityPool[entity].stationId = station;
            transport.stationPool[station] = new StationComponent { id = station, entityId = entity, isStellar = stellar, energy = 10000000L, idleDroneCount = 10 };
            Cmd_stations(words);
        }

        /// <summary>stations: each station's energy and drones.</summary>
        void Cmd_stations(string[] words)
        {
            PlanetTransport transport = Factory.transport;
            for (int i = 1; i < transport.stationCursor; i++)
            {
                StationComponent s = transport.stationPool[i];
                Out.WriteLine("station " + i + ": " + (s.isStellar ? "stellar" : "planetary") + " energy=" + s.energy + " drones idle=" + s.idleDroneCount + " working=" + s.workDroneCount);
            }
        }

        /// <summary>belt SPEED LENGTH CELL...: builds a belt path of LENGTH cells running at SPEED
        /// cells a tick, with a cargo on each CELL given.</summary>
        void Cmd_belt(string[] words)
        {
            CargoTraffic traffic = Factory.cargoTraffic;
            int length = int.Parse(words[2]);
            int id = Slot(ref traffic.pathPool, ref traffic.pathCursor);
            var path = new CargoPath { id = id, pathLength = length, bufferLength = length, buffer = new byte[length], chunks = new[] { 0, length, int.Parse(words[1]) }, chunkCount = 1 };
            foreach (string cell in words.Skip(3))
                path.buffer[int.Parse(cell)] = 1;
            traffic.pathPool[id] = path;
            Cmd_belts(words);
        }

        /// <summary>belts: each belt path's cargo cells and end speeds.</summary>
        void Cmd_belts(string[] words)
        {
            CargoTraffic traffic = Factory.cargoTraffic;
            for (int i = 1; i < traffic.pathCursor; i++)
            {
                CargoPath p = traffic.pathPool[i];
                Out.WriteLine("path " + i + ": cargo at " + string.Join(",", Enumerable.Range(0, p.bufferLength).Where(c => p.buffer[c] != 0)) + " head speed=" + p.headSpeed + " rear speed=" + p.rearSpeed);
            }
        }

        /// <summary>recipe ENTITY RECIPE: the assembler's SetRecipe, as its window's recipe picker
        /// does.</summary>
        void Cmd_recipe(string[] words)
        {
            PlanetFactory factory = Factory;
            int entity = int.Parse(words[1]);
            factory.factorySystem.assemblerPool[factory.entityPool[entity].assemblerId].SetRecipe(int.Parse(words[2]), factory.entitySignPool);
            ShowEntity(entity);
        }

        /// <summary>insert ENTITY ITEM COUNT: a sorter's insert into the building.</summary>
        void Cmd_insert(string[] words)
        {
            byte remainInc;
            int taken = Factory.InsertInto(int.Parse(words[1]), 0, int.Parse(words[2]), byte.Parse(words[3]), 0, out remainInc);
            Out.WriteLine("inserted " + taken);
        }

        /// <summary>upgrade ENTITY ITEM: the in-place upgrade of a building to the item.</summary>
        void Cmd_upgrade(string[] words)
        {
            int entity = int.Parse(words[1]);
            Factory.UpgradeEntityWithComponents(entity, LDB.items.Select(int.Parse(words[2])));
            ShowEntity(entity);
        }

        /// <summary>damage ENTITY HP: the building's HP falls to HP.</summary>
        void Cmd_damage(string[] words)
        {
            int entity = int.Parse(words[1]);
            GameMain.data.spaceSector.skillSystem.combatStats.buffer[Factory.entityPool[entity].combatStatId].hp = int.Parse(words[2]);
            ShowEntity(entity);
        }

        /// <summary>buildings: every building of the birth planet.</summary>
        void Cmd_buildings(string[] words)
        {
            for (int i = 1; i < Factory.entityCursor; i++)
                ShowEntity(i);
        }

        /// <summary>One building: item, HP, power and its component's state.</summary>
        void ShowEntity(int id)
        {
            PlanetFactory factory = Factory;
            EntityData e = factory.entityPool[id];
            CombatStat stat = GameMain.data.spaceSector.skillSystem.combatStats.buffer[e.combatStatId];
            var line = new StringBuilder("entity " + id + ": item=" + e.protoId + " hp=" + stat.hp + "/" + stat.hpMax + " power=" + factory.powerSystem.consumerPool[e.powerConId].workEnergyPerTick);
            if (e.assemblerId > 0)
            {
                AssemblerComponent a = factory.factorySystem.assemblerPool[e.assemblerId];
                line.Append(" recipe=" + a.recipeId + " speed=" + a.speed + " replicating=" + a.replicating + " produced=" + string.Join(",", a.produced ?? new int[0]));
            }
            if (e.minerId > 0)
                line.Append(" period=" + factory.factorySystem.minerPool[e.minerId].period);
            if (e.labId > 0)
            {
                LabComponent l = factory.factorySystem.labPool[e.labId];
                int[] served = l.researchMode ? l.matrixServed : l.served;
                int[] ids = l.researchMode ? LabComponent.matrixIds : l.requires ?? new int[0];
                line.Append(l.researchMode ? " research=" + l.techId : " recipe=" + l.recipeId + " produced=" + string.Join(",", l.produced ?? new int[0]));
                line.Append(" served=" + string.Join(",", ids.Select((m, k) => m + "x" + served[k]).Where((m, k) => served[k] > 0)) + " matrices=" + LabComponent.matrixIds.Length);
            }
            Out.WriteLine(line);
        }

        /// <summary>craft RECIPE COUNT [iterate]: a hand-craft task (MechaForge.TryAddTask, or
        /// TryAddTaskIterate, which first queues the missing inputs).</summary>
        void Cmd_craft(string[] words)
        {
            MechaForge forge = GameMain.mainPlayer.mecha.forge;
            int recipe = int.Parse(words[1]), count = int.Parse(words[2]);
            bool accepted = words.Length > 3 ? forge.TryAddTaskIterate(LDB.recipes.Select(recipe), count) : forge.TryAddTask(recipe, count);
            Out.WriteLine("craft " + recipe + ": " + (accepted ? "accepted" : "refused") + ", tasks=" + forge.tasks.Count);
        }

        /// <summary>storage new SIZE | put GRID ITEM COUNT | add ITEM COUNT | filter GRID ITEM |
        /// reload: a storage box: built empty; a grid set as a save holds it; items added; a grid's
        /// filter set; written and read back as a save does. Then its grids.</summary>
        void Cmd_storage(string[] words)
        {
            int a = words.Length > 2 ? int.Parse(words[2]) : 0;
            switch (words[1])
            {
                case "new":
                    storage = new StorageComponent(a);
                    break;
                case "put":
                    storage.grids[a] = new StorageComponent.GRID { itemId = int.Parse(words[3]), count = int.Parse(words[4]), stackSize = StorageComponent.itemStackCount[int.Parse(words[3])] };
                    break;
                case "add":
                    int remainInc;
                    Out.WriteLine("added " + storage.AddItem(a, int.Parse(words[3]), 0, out remainInc));
                    break;
                case "filter":
                    storage.SetFilterDirect(a, int.Parse(words[3]), 1);
                    break;
                case "reload":
                    var stream = new System.IO.MemoryStream();
                    storage.Export(new System.IO.BinaryWriter(stream));
                    stream.Position = 0;
                    storage = new StorageComponent(0);
                    storage.Import(new System.IO.BinaryReader(stream));
                    break;
            }
            for (int i = 0; i < storage.size; i++)
            {
                StorageComponent.GRID g = storage.grids[i];
                if (g.itemId > 0 || g.filter > 0)
                    Out.WriteLine("grid " + i + ": " + g.itemId + "x" + g.count + " stack=" + g.stackSize + (g.filter > 0 ? " filter=" + g.filter : ""));
            }
        }

        /// <summary>sail [forward F] [side S] [boost] [brake] [speed V] [max V]: the player's flight
        /// inputs (those not named are released), a speed to fly at now, the mecha's sail speed
        /// limit; then the flight's state.</summary>
        void Cmd_sail(string[] words)
        {
            PlayerMove_Sail sail = GameMain.mainPlayer.movement_sail;
            Mecha mecha = GameMain.mainPlayer.mecha;
            if (words.Length > 1)
            {
                sail.forwardInput = sail.sideInput = 0.0;
                sail.boostInput = sail.brakeInput = false;
            }
            for (int i = 1; i < words.Length; i++)
            {
                switch (words[i])
                {
                    case "forward": sail.forwardInput = double.Parse(words[++i]); break;
                    case "side": sail.sideInput = double.Parse(words[++i]); break;
                    case "boost": sail.boostInput = true; break;
                    case "brake": sail.brakeInput = true; break;
                    case "speed": sail.forwardSpeed = double.Parse(words[++i]); sail.sideSpeed = 0.0; break;
                    case "max": mecha.maxSailSpeed = float.Parse(words[++i]); break;
                }
            }
            Out.WriteLine("sail: speed=" + Math.Round(sail.forwardSpeed, 4) + " side=" + Math.Round(sail.sideSpeed, 4) + " max=" + mecha.maxSailSpeed + " core energy=" + Math.Round(mecha.coreEnergy, 4));
        }

        /// <summary>tip ITEM: the values of the item's tip (GetPropValue of each DescFields
        /// entry), field=value.</summary>
        void Cmd_tip(string[] words)
        {
            ItemProto item = LDB.items.Select(int.Parse(words[1]));
            Out.WriteLine("tip " + item.ID + ": " + string.Join(" ", item.DescFields.Select((f, i) => f + "=" + item.GetPropValue(i, new StringBuilder(), 0))));
        }

        /// <summary>unlock RECIPE: the history unlocks the recipe (as a tech's reward, or an older
        /// save that holds it, does); then whether it reads as unlocked.</summary>
        void Cmd_unlock(string[] words)
        {
            int recipe = int.Parse(words[1]);
            GameMain.history.UnlockRecipe(recipe);
            Out.WriteLine("recipe " + recipe + ": " + (GameMain.history.RecipeUnlocked(recipe) ? "unlocked" : "locked"));
        }

        /// <summary>milestones: the milestones reached, with their item and tick.</summary>
        void Cmd_milestones(string[] words)
        {
            foreach (MilestoneData m in GameMain.data.milestoneSystem.milestoneDatas.Values.Where(m => m.unlocked))
                Out.WriteLine("milestone " + m.protoId + " (item " + LDB.milestones.Select(m.protoId).DeterminatorParams[0] + "): reached at tick " + m.unlockTick);
        }
    }
}
