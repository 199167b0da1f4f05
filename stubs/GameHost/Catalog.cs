// The host's base catalog loader (stand-in for the game's own data load, not the real thing): it
// reads the JSON files of stubs/Game/data into the LDB proto sets and gives each proto what the game
// would have loaded with it from its resources (stubs/Game/CatalogSupport.cs): a blank icon for each
// icon path, a model's prefab (a one-box mesh and a material), and the links that the protos'
// Preload methods build.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace GameHost
{
    public static class Catalog
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static void Load(string dataDir, TextWriter log)
        {
            LDB.models.dataArray = Read<ModelProto>(dataDir, "models.json");
            LDB.items.dataArray = Read<ItemProto>(dataDir, "items.json");
            LDB.recipes.dataArray = Read<RecipeProto>(dataDir, "recipes.json");
            LDB.techs.dataArray = Read<TechProto>(dataDir, "techs.json");
            LDB.veins.dataArray = Read<VeinProto>(dataDir, "veins.json");
            LDB.themes.dataArray = Read<ThemeProto>(dataDir, "themes.json");
            LDB.milestones.dataArray = Read<MilestoneProto>(dataDir, "milestones.json");
            LDB.journalPatterns.dataArray = Read<JournalPatternProto>(dataDir, "journalPatterns.json");
            LDB.models.OnAfterDeserialize();
            LDB.items.OnAfterDeserialize();
            LDB.recipes.OnAfterDeserialize();
            LDB.techs.OnAfterDeserialize();
            LDB.veins.OnAfterDeserialize();
            LDB.themes.OnAfterDeserialize();
            LDB.milestones.OnAfterDeserialize();
            LDB.journalPatterns.OnAfterDeserialize();

            // A model's prefabDesc in the file describes the prefab at its PrefabPath, and each
            // IconPath names an icon of the game's resources; the game's preload then gives each proto
            // its own prefab and icon from them (GamePreload.Run, below).
            foreach (ModelProto model in LDB.models.dataArray)
            {
                GameResources.AddPrefab(model.PrefabPath, Prefab(model.prefabDesc ?? new PrefabDesc(), model.PrefabPath));
                model.prefabDesc = null;
            }
            foreach (string path in LDB.items.dataArray.Select(p => p.IconPath).Concat(LDB.recipes.dataArray.Select(p => p.IconPath))
                .Concat(LDB.techs.dataArray.Select(p => p.IconPath)).Concat(LDB.veins.dataArray.Select(p => p.IconPath))
                .Concat(LDB.milestones.dataArray.Select(p => p.IconPath)).Where(p => p != "").Distinct())
                GameResources.AddIcon(path, Icon(path));
            foreach (ModelProto model in LDB.models.dataArray)
                model.Preload();

            // The game's own Preload pass: recipes first, so that items find the recipes that make them.
            for (int i = 0; i < LDB.recipes.dataArray.Length; i++)
                LDB.recipes.dataArray[i].Preload(i);
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
                LDB.items.dataArray[i].Preload(i);
            foreach (TechProto tech in LDB.techs.dataArray)
                tech.Preload();
            foreach (TechProto tech in LDB.techs.dataArray)
                tech.Preload2();
            foreach (VeinProto vein in LDB.veins.dataArray)
                vein.Preload();
            foreach (MilestoneProto milestone in LDB.milestones.dataArray)
                milestone.Preload();
            foreach (JournalPatternProto pattern in LDB.journalPatterns.dataArray)
                pattern.Preload();
            GamePreload.Run();

            // The game's built-in config asset: belt materials and meshes (three tiers of four
            // variants) and the two path ones.
            Configs.builtin.beltMat = Enumerable.Range(0, 12).Select(i => Material("belt-" + i)).ToArray();
            Configs.builtin.beltMesh = Enumerable.Range(0, 12).Select(i => new Mesh { name = "belt-" + i }).ToArray();
            Configs.builtin.pathMat = Enumerable.Range(0, 2).Select(i => Material("path-" + i)).ToArray();
            Configs.builtin.pathMesh = Enumerable.Range(0, 2).Select(i => new Mesh { name = "path-" + i }).ToArray();

            log.WriteLine("catalog: " + LDB.items.Length + " items, " + LDB.recipes.Length + " recipes, "
                + LDB.techs.Length + " techs, " + LDB.models.Length + " models, " + LDB.veins.Length + " veins, "
                + LDB.themes.Length + " themes, " + LDB.milestones.Length + " milestones, "
                + LDB.journalPatterns.Length + " journal patterns from " + dataDir);
        }

        static T[] Read<T>(string dataDir, string file) where T : new()
        {
            if (!File.Exists(Path.Combine(dataDir, file)))
                return new T[0];
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, file))))
                return doc.RootElement.EnumerateArray().Select(e => Empty((T)Fill(new T(), e))).ToArray();
        }

        // As the game's serialized data has them: strings and arrays of numbers not named in the
        // file are empty, not null.
        static T Empty<T>(T proto)
        {
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.GetValue(proto) != null)
                    continue;
                if (field.FieldType == typeof(string))
                    field.SetValue(proto, "");
                else if (field.FieldType.IsArray && field.FieldType.GetElementType().IsPrimitive)
                    field.SetValue(proto, Array.CreateInstance(field.FieldType.GetElementType(), 0));
            }
            return proto;
        }

        // Sets each field named in the JSON object; fields not named keep the type's defaults.
        static object Fill(object target, JsonElement obj)
        {
            foreach (JsonProperty p in obj.EnumerateObject())
            {
                FieldInfo field = target.GetType().GetField(p.Name, Fields);
                if (field == null)
                    throw new InvalidDataException("catalog: " + target.GetType().Name + " has no field " + p.Name);
                field.SetValue(target, Value(field.FieldType, p.Value));
            }
            return target;
        }

        static object Value(Type type, JsonElement e)
        {
            if (type == typeof(string)) return e.GetString();
            if (type == typeof(bool)) return e.GetBoolean();
            if (type == typeof(int)) return e.GetInt32();
            if (type == typeof(long)) return e.GetInt64();
            if (type == typeof(float)) return e.GetSingle();
            if (type == typeof(double)) return e.GetDouble();
            if (type.IsEnum) return Enum.ToObject(type, e.GetInt32());
            if (type == typeof(Vector2)) return new Vector2(e[0].GetSingle(), e[1].GetSingle());
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                Array array = Array.CreateInstance(element, e.GetArrayLength());
                int i = 0;
                foreach (JsonElement x in e.EnumerateArray())
                    array.SetValue(Value(element, x), i++);
                return array;
            }
            return Fill(Activator.CreateInstance(type), e);
        }

        // The rest of the prefab at PrefabPath: one LOD, a box mesh 4 high on its base, and one
        // material with a colour.
        static PrefabDesc Prefab(PrefabDesc desc, string path)
        {
            var mesh = new Mesh { name = path };
            mesh.vertices = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1),
                new Vector3(-1, 4, -1), new Vector3(1, 4, -1), new Vector3(1, 4, 1), new Vector3(-1, 4, 1) };
            mesh.normals = mesh.vertices.Select(v => new Vector3(v.x, v.y - 2, v.z).normalized).ToArray();
            mesh.RecalculateBounds();
            Material material = Material(path);
            desc.lodMeshes = new[] { mesh };
            desc.lodMaterials = new[] { new[] { material } };
            desc.materials = new[] { material };
            return desc;
        }

        // The game's materials: a colour, an emission colour and a main texture.
        static Material Material(string name)
        {
            if (shader == null)
            {
                shader = new Shader("Standard");
                shader.AddProperty("_Color", UnityEngine.Rendering.ShaderPropertyType.Color);
                shader.AddProperty("_EmissionColor", UnityEngine.Rendering.ShaderPropertyType.Color);
                shader.AddProperty("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture);
            }
            var material = new Material(shader) { name = name };
            material.SetColor("_Color", new Color(0.6f, 0.6f, 0.6f, 1f));
            material.SetColor("_EmissionColor", new Color(0f, 0f, 0f, 1f));
            material.SetTexture("_MainTex", new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name });
            return material;
        }

        static Shader shader;

        // The blank 80x80 placeholder for the icon at path.
        static Sprite Icon(string path)
        {
            var texture = new Texture2D(80, 80, TextureFormat.RGBA32, false) { name = path };
            return Sprite.Create(texture, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
