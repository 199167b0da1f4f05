/*
 * Replaces the names and descriptions of the game's items, recipes, techs and veins in LDB with
 * English text. Every string it assigns is registered once with AstralLocalization. ApplyCatalog
 * goes through items, then recipes, then techs, then veins. It uses the fixed tables keyed by ID
 * where they have an entry. Otherwise it builds text from result items through Label, and TierNote
 * adds the machine tier that TierAccess35B reports. Old "Astral:" notes and earlier "Industrial
 * access" sections are cut or rebuilt rather than added to again, so running ApplyCatalog a second
 * time gives the same text. Every prototype it changes gets RefreshTranslation, and when the
 * GalacticScale vein type can be found by name, its two vein dictionaries are updated too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellatiaLocalization;

namespace JalsaTec
{
    /// <summary>Localization catalog. English is source text; every entry is translatable.</summary>
    internal static class English36B
    {
        /// <summary>
        /// Maps item IDs to English names. ApplyCatalog renames items with it, and Label reads it
        /// before the game's own name. Recipes outside 9250–9455 with exactly one result listed
        /// here take that item's name. Veins 21–28 get their labels from it through Label.
        /// </summary>
        internal static readonly Dictionary<int, string> ItemNames = new Dictionary<int, string>
        {
            [8250]="Nebulite", [8251]="Aurite-Nebulite Alloy", [8252]="Prismatic Matrix", [8253]="Aurite Furnace",
            [8254]="Aurite", [8255]="Aurite Concentrate", [8256]="Aurite Ingot", [8257]="Aurite Plate",
            [8258]="Aurite Wire", [8259]="Resonant Coil", [8260]="Prismatic Ceramic", [8261]="Photonic Lens",
            [8262]="Luminous Fiber", [8263]="Photonic Circuit", [8264]="Gravitonic Resonator",
            [8265]="Confinement Core", [8266]="Quantum Module", [8267]="Photonic Matrix", [8268]="Gravitonic Matrix",
            [8269]="Aurite Assembler", [8270]="Nebulite Assembler", [8271]="Nebulite Furnace", [8272]="Precision Furnace",
            [8273]="Nebulite Conveyor Belt", [8274]="Precision Conveyor Belt", [8275]="High-Capacity Sorter",
            [8276]="Horizonite", [8277]="Neutronite", [8278]="Processed Horizonite", [8279]="Refined Neutronite",
            [8280]="Horizon Ring", [8281]="Neutron Coil", [8282]="Stellar Convergence Matrix", [8283]="Advanced Oil Extractor",
            [8284]="Advanced Oil Refinery", [8285]="Advanced Particle Collider", [8286]="Stellar Confinement Core",
            [8287]="Prismatic Substrate", [8288]="Argon", [8289]="Neon", [8290]="Xenon", [8291]="Kimberlite Substrate",
            [8292]="Organic Crystal Mesh", [8293]="Unipolar Magnet Ring", [8294]="Horizon Shielding", [8295]="Neutronic Superconductor",
            [8296]="Noble Gas Cell", [8297]="Confinement Assembly", [8298]="Mercurial Matrix", [8299]="Stellar Confinement Matrix",
            [8300]="Petrochemical Salts", [8301]="Petroleum Crystal", [8350]="Nebulite Concentrate", [8351]="Nebulite Ceramic",
            [8352]="Sulfur Additive", [8353]="Photoconductive Glass", [8354]="Horizonite Ingot", [8355]="Neutronite Ingot",
            [8356]="Thorium Ceramic", [8357]="Actinic Glass", [8358]="Irradiation Cell", [8359]="Radiometric Circuit",
            [8360]="Germanite", [8361]="Zirconite", [8362]="Refined Germanium", [8363]="Refined Zirconium",
            [8364]="Optoelectronic Wafer", [8365]="Photonic Relay", [8366]="Magmatic Ceramic", [8367]="Mercury",
            [8368]="Magma", [8369]="Zirconium Alloy", [8370]="Cybernetic Matrix", [8371]="Cybernetic Processor",
            [8372]="Magma Well", [8373]="Mercury Well", [8374]="Electroactive Fluid", [8375]="Geothermal Glass",
            [8376]="Germanium Circuit", [8377]="Zirconium Coating", [8378]="Confined Tritium",
            [2001]="Basic Conveyor Belt", [2002]="Aurite Conveyor Belt", [2003]="Standard Conveyor Belt", [2011]="Sorter Mk.I",
            [2012]="Sorter Mk.II", [2013]="Sorter Mk.III", [2014]="Pile Sorter", [2302]="Basic Furnace",
            [2303]="Basic Assembler", [2304]="Standard Assembler", [2305]="Precision Assembler", [2307]="Oil Extractor",
            [2308]="Oil Refinery", [2310]="Miniature Particle Collider", [2315]="Standard Furnace", [6221]="Thermoelectric Generator",
            [2902]="Matrix Lab Mk.II"
        };

        /// <summary>
        /// Item descriptions, applied in full. An item with an entry here loses any old note in its
        /// text, and the tier line is rebuilt from the old description. A recipe in 9250–9455 with
        /// no RecipeCopy entry and one result found here takes this text as its description.
        /// </summary>
        private static readonly Dictionary<int,string> ItemCopy = new Dictionary<int,string>
        {
            [8250] = "A naturally occurring mineral used in optical materials, alloys and high-performance machinery.",
            [8251] = "A lightweight composite alloy used in optical substrates and industrial components.",
            [8252] = "Combines photonic and gravitonic research into a foundation for advanced Astral industries.",
            [8253] = "Tier II furnace. Supports earlier smelting processes and the materials that require tier II machinery.",
            [8254] = "An optical mineral refined into conductors, technical ceramics and photonic components.",
            [8255] = "Enriched aurite feedstock for refined metals, technical ceramics and optical components.",
            [8256] = "Refined aurite used to manufacture plates, wire and industrial components.",
            [8257] = "A processed aurite sheet used in electronics, substrates and machine construction.",
            [8258] = "A fine conductor used in resonant coils, luminous fiber and electronic circuits.",
            [8259] = "A conductive coil that couples aurite wiring with gravitonic and stellar systems.",
            [8260] = "A technical ceramic used in optics, confinement components and advanced machinery.",
            [8261] = "An optical component used to produce Photonic Matrices.",
            [8262] = "An optical conductor used in photonic circuits, photon combiners and cybernetic communication links.",
            [8263] = "An optical circuit used in substrates and industrial control components.",
            [8264] = "A resonant component used in gravitonic research and horizon-ring production.",
            [8265] = "An early confinement component used in Gravitonic Matrices and industrial machinery.",
            [8266] = "An Astral processing module used in advanced components and stellar technology.",
            [8267] = "The first Astral research matrix, developed from aurite optics.",
            [8268] = "A research matrix for gravitonic materials and the next stage of Astral industry.",
            [8269] = "Tier II assembler. Supports earlier manufacturing processes and components that require tier II machinery.",
            [8270] = "Tier IV assembler. Supports earlier tiers and advanced industrial components, with high throughput and substantial power demand.",
            [8271] = "Tier IV furnace. Supports earlier furnace tiers and late-game refractory materials.",
            [8272] = "Tier V furnace. Offers greater processing speed than tier IV without adding exclusive recipes.",
            [8273] = "Tier IV conveyor belt for high-throughput production lines.",
            [8274] = "Tier V conveyor belt for the most demanding material flows.",
            [8275] = "A legacy transfer device retained for compatibility with existing factories.",
            [8276] = "An exotic mineral found in black-hole systems. Used directly in alternative recipes or processed for stellar industry.",
            [8277] = "An exotic mineral found in neutron-star systems. Used directly in alternative recipes or refined for stellar industry.",
            [8278] = "Processed horizonite used in rings, shielding and stellar confinement components.",
            [8279] = "Refined neutronite used in coils, superconductors and stellar components.",
            [8280] = "A horizonite component used in advanced machinery and stellar confinement.",
            [8281] = "A neutronite-based coil used in advanced machinery and stellar confinement.",
            [8282] = "Combines the advanced Astral research branches. Used in universal synthesis and alternative orbital construction routes.",
            [8283] = "A high-throughput extractor for natural oil deposits.",
            [8284] = "A high-throughput refinery supporting the same processes as the standard oil refinery.",
            [8285] = "A high-throughput collider supporting the same particle processes as the standard model.",
            [8286] = "A horizonite-based core used in stellar convergence. Combines horizon structures with an Astral Quantum Module.",
            [8287] = "An optical substrate used to combine Photonic and Gravitonic Matrices into Prismatic Matrices.",
            [8288] = "A noble gas separated from mineral inclusions and used in stellar components.",
            [8289] = "A noble gas separated from neutronite inclusions using helium as a process medium; used in confinement cells.",
            [8290] = "A noble gas separated from refined neutronite using a nitrogen-assisted process. Used in confinement cells.",
            [8291] = "A mineral substrate used to manufacture horizon shielding.",
            [8292] = "A reinforced crystal structure used in stellar components.",
            [8293] = "An exotic magnetic component used in stellar industry.",
            [8294] = "A protective structure made from a kimberlite substrate, prismatic ceramic and processed horizonite.",
            [8295] = "A neutronite-based conductor used in precision equipment and confinement assemblies.",
            [8296] = "A sealed argon-neon-xenon cell in titanium glass, used in neutronite confinement systems.",
            [8297] = "A neutronite-based assembly combining superconductors, coils and noble-gas cells for stellar convergence.",
            [8298] = "A research matrix based on mercury chemistry, geothermal glass and radiometric instrumentation.",
            [8299] = "A research matrix combining tritium, refractory materials and exotic stellar confinement technology.",
            [8300] = "A mineral fraction recovered from petrochemical processing and used in machinery and technical materials.",
            [8301] = "An industrial crystal produced through hydrothermal petrochemistry. Used in standard machinery and electronic components.",
            [8350] = "Concentrated nebulite used in insulating ceramics, glass and resonant components.",
            [8351] = "A technical insulator used in logistics, storage and industrial machinery.",
            [8352] = "A consumable additive used in alternative metallurgical and carbon-processing routes.",
            [8353] = "A nebulite-based glass used in optical components and alternative lens production.",
            [8354] = "A legacy horizonite material retained for compatibility with earlier saves.",
            [8355] = "A legacy neutronite material retained for compatibility with earlier saves.",
            [8356] = "A refractory ceramic used in irradiation cells and industrial components.",
            [8357] = "A uranium-doped technical glass used in radiometric sensors and optical components.",
            [8358] = "A consumable irradiation source used in isotope production and material treatment.",
            [8359] = "An actinic-glass sensor circuit used in quantum processing and specialized machinery.",
            [8360] = "A germanium-bearing ore. Refine it into semiconductor-grade germanium.",
            [8361] = "Small Zirconite deposits occur in roughly one of every three eligible systems outside the starting system. Refine the ore into zirconium.",
            [8362] = "A semiconductor material used in circuits and optoelectronic wafers.",
            [8363] = "A refractory metal used in alloys, coatings and advanced machinery.",
            [8364] = "A mercury-treated germanium substrate used in advanced optical control components.",
            [8365] = "An optical switching component used in processors and industrial control systems.",
            [8366] = "A magma-derived refractory ceramic used in high-temperature machinery.",
            [8367] = "A liquid metal used in electroactive fluids and optoelectronic material processing.",
            [8368] = "A high-temperature geological fluid used in industrial glass and ceramics. Available from natural deposits and synthetic processing.",
            [8369] = "A refractory structural alloy used in advanced machinery and logistics.",
            [8370] = "A research matrix combining germanium computing and optical communication for industrial automation.",
            [8371] = "A computing component used in Cybernetic Matrices, tier IV assemblers and precision machinery.",
            [8372] = "A legacy extraction structure retained for compatibility with earlier saves.",
            [8373] = "A legacy extraction structure retained for compatibility with earlier saves.",
            [8374] = "A mercury-based industrial fluid used in optical control components and Mercurial Matrices.",
            [8375] = "A magma-treated glass used in industrial optics and refractory materials.",
            [8376] = "A germanium semiconductor circuit used in cybernetic computing and precision instruments.",
            [8377] = "An irradiation-treated refractory coating used in precision machinery and stellar confinement.",
            [8378] = "Contained hydrogen-3 used in stellar confinement research. Stored tritium does not decay in the game.",
            [2001] = "Tier I conveyor belt for early production lines.",
            [2002] = "Tier II conveyor belt for growing production lines.",
            [2003] = "Tier III conveyor belt for industrial material flows.",
            [2302] = "Tier I furnace for initial smelting processes.",
            [2303] = "Tier I assembler for initial manufacturing processes.",
            [2304] = "Tier III assembler. Supports earlier manufacturing processes and components that require tier III machinery.",
            [2305] = "Tier V assembler. Supports earlier tiers and final confinement components, with greater processing speed than tier IV.",
            [2315] = "Tier III furnace. Supports earlier smelting processes and materials that require tier III machinery."
        };

        /// <summary>
        /// Tech names. Techs not listed keep their current names, except IDs 2901–2911, which
        /// ApplyCatalog renames separately.
        /// </summary>
        private static readonly Dictionary<int,string> TechNames = new Dictionary<int,string>
        {
            [1417]="Niobium Metallurgy",
            [1964]="Astral Science", [1970]="Photoconductive Optics", [1971]="Petrochemical Materials",
            [1972]="Petrochemical Crystallization", [1973]="Sulfur Additives", [1974]="Horizon Conductors",
            [1975]="Neutronic Mechanics", [1976]="Actinide Ceramics", [1977]="Radiometric Instrumentation",
            [1978]="Irradiation and Isotopes", [1979]="Actinide Microinstrumentation", [1980]="Semiconductor Mineralogy",
            [1981]="Geothermal Metallurgy", [1982]="Hydrothermal Petrochemistry", [1983]="Mercurial Optoelectronics",
            [1984]="Cybernetic Control", [1985]="Cybernetic Science", [1986]="High-Throughput Resonance",
            [1987]="Thermocybernetic Precision", [1988]="Stellar Precision Manufacturing", [1989]="Universal Synthesis — Pro",
            [1990]="Efficient Orbital Construction", [1991]="Prismatic Convergence", [1992]="Optics and Gravitation",
            [1993]="Efficient Aurite Production", [1994]="Stellar Materials — Pro", [1995]="Nebulite Industry",
            [1996]="Orbital Production", [1997]="Mercurial Science", [1998]="Stellar Convergence",
            [1999]="Stellar Equipment", [1965]="Stellar Electronics — Pro", [1966]="Mass–Energy Conversion — Pro",
            [1967]="Stellar Rocket Engineering", [1968]="Confinement Metallurgy", [1969]="Stellar Confinement Science",
            [1901]="Matrix Lab Mk.II", [2920]="Orbital Stability I", [2921]="Orbital Stability II"
        };
        /// <summary>
        /// Each entry is written to both Desc and Conclusion. 1202 has a description here but no
        /// TechNames entry, so only its text changes. For published, visible techs below 2000, an
        /// "Industrial access" section can be added after this text later in the same pass.
        /// </summary>
        private static readonly Dictionary<int,string> TechCopy = new Dictionary<int,string>
        {
            [1417] = "Retain niobium metallurgy and its original prerequisites. The tier III furnace is researched with standard manufacturing.",
            [1964] = "Develop aurite optics and the first Photonic Matrices.",
            [1970] = "Develop photoconductive glass for optical components and later high-throughput lens production.",
            [1971] = "Recover petrochemical salts and establish tier II aurite machinery.",
            [1972] = "Produce industrial petroleum crystals for standard machinery and electronic components.",
            [1973] = "Develop consumable sulfur additives for alternative industrial processes.",
            [1974] = "Use horizonite in an alternative Electric Motor production route.",
            [1975] = "Use neutronite in an alternative Basic Mechanical Component production route.",
            [1976] = "Use thorium and uranium in technical ceramics and actinic glass.",
            [1977] = "Develop radiometric circuits for advanced optical and quantum components.",
            [1978] = "Develop irradiation cells and confined tritium for advanced material processing.",
            [1979] = "Develop irradiation-based industrial components.",
            [1980] = "Refine germanite into germanium and manufacture semiconductor circuits.",
            [1981] = "Use magma to produce refractory ceramics and geothermal glass.",
            [1982] = "Develop synthetic magma and hydrothermal petroleum-crystal processing.",
            [1983] = "Process mercury into electroactive fluids and optoelectronic wafers.",
            [1984] = "Develop photonic relays and cybernetic processors for advanced computing and industrial control.",
            [1985] = "Combine cybernetic processors and optical communication links to produce Cybernetic Matrices. Follows Mercurial Science.",
            [1986] = "Produce ten Gravitonic Resonators per batch using geothermal glass, electroactive fluid, germanium circuits.",
            [1987] = "Apply zirconium coatings and advanced control components to precision machinery.",
            [1988] = "Unlock tier V assemblers, furnaces and belts using Mercurial, Cybernetic and Gravity Matrices. Tier V supports selected final confinement components; its own construction materials remain available at earlier tiers.",
            [1989] = "Produce Universe Matrices through the Astral stellar-convergence chain.",
            [1990] = "Use Astral components in an alternative Dyson Sphere Component production route.",
            [1991] = "Combine photonic and gravitonic science with a prismatic substrate to produce Prismatic Matrices.",
            [1992] = "Develop gravitonic components and Gravitonic Matrices.",
            [1993] = "Develop alternative aurite processing routes.",
            [1994] = "Develop exotic-mineral production routes for advanced industrial materials.",
            [1995] = "Develop tier IV assemblers, furnaces and conveyor belts for advanced industrial production.",
            [1996] = "Unlock both Solar Sail recipes, the EM-Rail Ejector and the Ray Receiver together. Begin launching sails and collecting their power.",
            [1997] = "Combine mercury chemistry, geothermal optics and radiometric instrumentation to produce Mercurial Matrices. Available with yellow and Multicolor science, before Cybernetic Science.",
            [1998] = "Combine multicolor, cybernetic, mercurial and stellar-confinement science into Stellar Convergence Matrices.",
            [1999] = "Develop advanced oil extraction, refining and particle-processing equipment.",
            [1965] = "Develop exotic-mineral production routes for advanced electronic components.",
            [1966] = "Develop an alternative high-throughput mass–energy conversion route using stellar materials.",
            [1967] = "Use Stellar Convergence Matrices in alternative carrier-rocket routes. Each route also requires its original rocket recipe; optional rocket types never gate one another.",
            [1968] = "Process zirconium and stellar minerals into refractory structures and confinement components.",
            [1969] = "Combine tritium, noble gases and exotic stellar materials to produce Stellar Confinement Matrices.",
            [1901] = "Develop the second-tier matrix laboratory using nebulite industry and cybernetic research.",
            [1202] = "Develop tier III assemblers for processors and advanced industrial manufacturing.",
            [2920] = "Increase Solar Sail lifetime by 10 minutes.",
            [2921] = "Increase Solar Sail lifetime by another 10 minutes."
        };

        /// <summary>
        /// Every key falls inside 9250–9455, so these names only take effect in the recipe branch
        /// for that range. A recipe in that range without an entry gets a name built from its first
        /// result.
        /// </summary>
        private static readonly Dictionary<int,string> RecipeNames = new Dictionary<int,string>
        {
            [9250]="Nebulite Synthesis", [9252]="Steel Smelting", [9253]="Iron Smelting",
            [9255]="Iron Smelting — Advanced", [9301]="Solar Sail — Advanced",
            [9368]="Photonic Lens — Advanced (Legacy)",
            [9455]="Gravitonic Resonator — Advanced",
            [9308]="Universe Matrix — Pro", [9330]="Dyson Sphere Component — Advanced",
            [9340]="Matter Decompressor Rocket — Stellar", [9341]="Interstellar Assembler Rocket — Stellar",
            [9342]="Crystal Reconstructor Rocket — Stellar", [9343]="Small Carrier Rocket — Stellar",
            [9452]="Science Nexus Rocket — Stellar", [9453]="Resonant Generator Rocket — Stellar",
            [9454]="Star Cannon Rocket — Stellar", [9366]="Electric Motor — Advanced",
            [9367]="Basic Mechanical Component — Advanced", [9369]="Prism — Advanced",
            [9370]="Titanium Alloy — Advanced", [9371]="Energetic Graphite — Advanced", [9432]="Frame Material — Pro",
            [9290]="Diamond — Pro",
            [9291]="Crystal Silicon — Pro", [9292]="Graphene — Pro", [9293]="Carbon Nanotube — Pro",
            [9294]="Titanium Crystal — Pro", [9295]="Casimir Crystal — Pro", [9296]="Photon Combiner — Pro",
            [9297]="Particle Container — Pro", [9298]="Processor — Pro", [9299]="Mass–Energy Storage — Pro",
            [9300]="Space Warper — Pro"
        };
        /// <summary>
        /// Used only in the 9250–9455 branch. A recipe with no entry falls back to the rules in
        /// that branch. The stellar-rocket text replaces even a description taken from here.
        /// </summary>
        private static readonly Dictionary<int,string> RecipeCopy = new Dictionary<int,string>
        {
            [9290] = "Produce a larger batch of diamonds from kimberlite, horizonite and aurite. Uses less kimberlite per diamond than Advanced, with a shorter processing time.",
            [9250] = "Synthesize Nebulite from Stone and raw Aurite.",
            [9252] = "Smelt steel using the listed industrial feedstock.",
            [9253] = "Smelt iron using the listed industrial feedstock.",
            [9255] = "An alternative iron-smelting route.",
            [9301] = "Use Prismatic Matrices to produce larger batches of Solar Sails.",
            [9308] = "Produce Universe Matrices using Stellar Convergence Matrices, hydrogen and antimatter.",
            [9330] = "An alternative orbital construction route using Astral components.",
            [9299] = "An alternative mass–energy conversion route using refined neutronite and Aurite-Nebulite Alloy.",
            [9366] = "Use horizonite in an alternative Electric Motor production route.",
            [9367] = "Use neutronite in an alternative Basic Mechanical Component production route.",
            [9455] = "Produce ten Gravitonic Resonators in sixteen base seconds. Requires a tier III assembler or higher.",
            [9368] = "Legacy lens route retained for existing machines. Select Gravitonic Resonator — Advanced for new production."
        };
        /// <summary>
        /// Spanish name prefixes and their English forms. A recipe name is changed only when it
        /// starts with a key followed by " — ", so "Grafeno — Pro" becomes "Graphene — Pro".
        /// </summary>
        private static readonly Dictionary<string,string> VariantNames = new Dictionary<string,string>
        {
            ["Diamante"]="Diamond", ["Silicio cristalino"]="Crystal Silicon", ["Grafeno"]="Graphene",
            ["Nanotubos de carbono"]="Carbon Nanotube", ["Cristal de titanio"]="Titanium Crystal",
            ["Cristal de Casimir"]="Casimir Crystal", ["Combinador de fotones"]="Photon Combiner",
            ["Contenedor de particulas"]="Particle Container", ["Procesador"]="Processor",
            ["Almacenamiento masa-energia"]="Mass–Energy Storage", ["Distorsionador espacial"]="Space Warper"
        };

        /// <summary>
        /// Holds the last label registered for each icon tag starting with "jose-". A tag is
        /// registered again only when the English name of its tech differs from the stored one.
        /// </summary>
        private static readonly Dictionary<string,string> TagLabels = new Dictionary<string,string>();
        /// <summary>
        /// Holds the strings Text has already registered. HashSet.Add returns false for a string
        /// already present, so a string shared by several prototypes, or set again on a later run,
        /// is registered once.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>();
        /// <summary>
        /// Returns its argument unchanged, so it can wrap any assignment. The same string is passed
        /// for all four Register arguments.
        /// </summary>
        private static string Text(string text) { if(Registered.Add(text)) AstralLocalization.Register(text,text,text,text); return text; }
        /// <summary>
        /// Gives an item's display name. The ItemNames entry comes first, then the game's current
        /// name passed through L10n.English. If the item is missing, it gives "Item " plus the ID,
        /// so an unknown ID 9999 gives "Item 9999". A null name gives L10n.English of "".
        /// </summary>
        private static string Label(int id)
        {
            if(ItemNames.TryGetValue(id,out string known)) return known;
            var item=LDB.items.Select(id);
            return item==null?"Item "+id:L10n.English(item.Name??"");
        }
        /// <summary>
        /// The recipe types TierNote treats as industrial. Recipes of any other type never get a
        /// tier line.
        /// </summary>
        private static bool Industrial(RecipeProto r)
        {
            switch((int)r.Type)
            {
                case 1:
                case 4:
                case 9:
                case 10:
                case 11:
                case 13:
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Builds the tier line added to recipe and tech descriptions. Types 1, 11 and 13 are
        /// called furnaces; types 4, 9 and 10 are called assemblers.
        /// </summary>
        private static string TierNote(RecipeProto r)
        {
            int required=TierAccess35B.Required(r);
            // Gives an empty result when the required tier is 1 or lower, or when the type is not
            // industrial, so callers can always concatenate the result.
            if(required<=1||!Industrial(r)) return "";
            int type=(int)r.Type;
            // For example, tier 3 with type 4 gives "\nRequires a tier 3 assembler or higher.".
            // The leading newline puts it on its own line after any text.
            return "\nRequires a tier "+required+(type==1||type==11||type==13?" furnace":" assembler")+" or higher.";
        }
        /// <summary>
        /// Cuts everything from the first "\nAstral:" (else the note of an earlier run) onward, so
        /// "Text\nAstral: …" gives "Text".
        /// Null or empty input gives "".
        /// </summary>
        private static string WithoutLegacyNote(string text)
        {
            if(string.IsNullOrEmpty(text)) return "";
            // The "\nAstral:" marker wins when both markers are present. The second search runs
            // only when the first finds nothing.
            int i=text.IndexOf("\nAstral:",StringComparison.Ordinal);
            if(i<0) i=text.IndexOf("\nNormal-route industrial tier:",StringComparison.Ordinal);
            // Text with neither marker is kept whole but still passes through L10n.English.
            return L10n.English(i<0?text:text.Substring(0,i));
        }

        /// <summary>
        /// Reads and changes the prototypes in LDB's data arrays in place. Every pass rebuilds its
        /// text from tables or cuts its own earlier additions first, so calling it again does not
        /// stack notes.
        /// </summary>
        internal static void ApplyCatalog()
        {
            foreach(var item in LDB.items.dataArray)
            {
                // Stored before any change, because the lines below may overwrite Description. The
                // regexes must read the old note, which the new text may no longer contain.
                string oldDescription=item.Description??"";
                bool changed=false;
                if(ItemNames.TryGetValue(item.ID,out var name)) { item.Name=Text(name); changed=true; }
                // A catalog entry replaces the whole description and drops any old note. Without
                // an entry, only an "\nAstral:" note is cut and the text before it is kept.
                if(ItemCopy.TryGetValue(item.ID,out var copy)) { item.Description=Text(copy); changed=true; }
                else if((item.Description??"").Contains("\nAstral:")) { item.Description=Text(WithoutLegacyNote(item.Description)); changed=true; }
                // Rebuilds one normalized tier line from either form of the old note, or from the
                // line a previous run wrote.
                if(oldDescription.Contains("\nAstral:")||oldDescription.Contains("\nNormal-route industrial tier:"))
                {
                    // Both the English and Spanish labels of the legacy note are accepted, and the
                    // note written here by an earlier run (Sync runs this again), so it stays.
                    // Group 1 holds only the digits of the route tier.
                    var route=System.Text.RegularExpressions.Regex.Match(oldDescription,@"(?:normal route:|ruta normal:|Normal-route industrial tier:)\s*(\d+)");
                    // Captures the digits, spaces and slashes after the label. The match is
                    // case-sensitive.
                    var recipes=System.Text.RegularExpressions.Regex.Match(oldDescription,@"(?:recipe tiers:|recetas disponibles:)\s*([\d /]+)");
                    // Without a route tier nothing is added, even when a recipe-tier list was
                    // found.
                    if(route.Success)
                    {
                        // Added after the already replaced or cut description. For example, an old
                        // "\nAstral: normal route: 3, recipe tiers: 2 / 3" gives "\nNormal-route
                        // industrial tier: 3. Available recipe tiers: 2 / 3.". That new line still
                        // contains "Normal-route industrial tier:" and "recipe tiers:", so a later
                        // run matches both patterns and writes the same line again.
                        item.Description=Text(WithoutLegacyNote(item.Description)+"\nNormal-route industrial tier: "+route.Groups[1].Value+"."+(recipes.Success?" Available recipe tiers: "+recipes.Groups[1].Value.Trim()+".":""));
                        changed=true;
                    }
                }
                // Only items that were changed are refreshed.
                if(changed) item.RefreshTranslation();
            }
            foreach(var r in LDB.recipes.dataArray)
            {
                // IDs 9250–9455 inclusive, the range that RecipeNames and RecipeCopy cover. These
                // recipes get their name and description rebuilt on every run.
                bool jose=r.ID>=9250&&r.ID<=9455;
                bool changed=false;
                if(jose)
                {
                    if(!RecipeNames.TryGetValue(r.ID,out var name))
                    {
                        // The fallback name comes from the first result. "Advanced" anywhere in
                        // the old name, in any case, wins over a "Pro" suffix; an old name that is
                        // already the result's label (an earlier run) takes no suffix. A recipe with no
                        // results becomes "Astral Production".
                        string baseName=r.Results!=null&&r.Results.Length>0?Label(r.Results[0]):"Astral Production";
                        // For example, with the result label "Graphene" and the old name "Grafeno
                        // - Pro", the old name has no "Advanced" and ends with " - Pro", so the
                        // name becomes "Graphene — Pro".
                        string old=r.Name??"";
                        if(old!=baseName&&old.IndexOf("Advanced",StringComparison.OrdinalIgnoreCase)>=0) baseName+=" — Advanced";
                        else if(old.EndsWith(" — Pro",StringComparison.OrdinalIgnoreCase)||old.EndsWith(" - Pro",StringComparison.OrdinalIgnoreCase)) baseName+=" — Pro";
                        name=baseName;
                    }
                    // The chosen name is set before the description, because the fallback
                    // descriptions below are built from it.
                    r.Name=Text(name);
                    if(!RecipeCopy.TryGetValue(r.ID,out var copy))
                    {
                        // Fallback order: explicit recipes are called an alternative route.
                        // Otherwise a single result with an ItemCopy entry lends its item text.
                        // Otherwise a generic "Produce … using the listed inputs." is used. The
                        // item is the name up to the first em dash, trimmed, so "Graphene — Pro"
                        // gives "Graphene".
                        copy=r.Explicit?"An alternative production route for "+name.Split('—')[0].Trim()+".":
                            (r.Results.Length==1&&ItemCopy.TryGetValue(r.Results[0],out copy))?copy:
                            "Produce "+name.Split('—')[0].Trim()+" using the listed inputs.";
                    }
                    // Replaces every earlier choice, RecipeCopy included, for IDs that
                    // Plugin.IsStellarRocket37C accepts.
                    if(Plugin.IsStellarRocket37C(r.ID)) copy="One normal ingredient batch plus one Stellar Convergence Matrix produces three normal output batches in ten base seconds. Also requires the original rocket recipe to be unlocked.";
                    // The tier line goes last. The description is rebuilt from scratch each run,
                    // so tier lines never stack.
                    r.Description=Text(copy+TierNote(r));
                    changed=true;
                }
                else if(r.Results!=null&&r.Results.Length==1&&ItemNames.TryGetValue(r.Results[0],out var name))
                {
                    // Only the name changes here. A description with "Astral:" is handled by the
                    // next check.
                    r.Name=Text(name);
                    changed=true;
                }
                // Matches "Astral:" anywhere, not only after a newline, and replaces the whole
                // description with generic text plus the tier line. With null or empty results,
                // the text says "industrial materials".
                if(!jose&&(r.Description??"").Contains("Astral:"))
                {
                    var copy="Produce "+(r.Results!=null&&r.Results.Length>0?Label(r.Results[0]):"industrial materials")+" using the listed inputs.";
                    r.Description=Text(copy+TierNote(r));
                    changed=true;
                }
                // Checked for every recipe, against the name as it stands after the renames above.
                // The break makes the first matching key win.
                string rn=r.Name??""; foreach(var pair in VariantNames)
                {
                    if(rn.StartsWith(pair.Key+" — ",StringComparison.Ordinal)) {
                        // Keeps the rest of the name from " — " onward, so "Diamante — Advanced"
                        // becomes "Diamond — Advanced".
                        r.Name=Text(pair.Value+rn.Substring(pair.Key.Length));
                        // Case-sensitive check at the very end of the old name. Any other suffix,
                        // such as "Pro", gets "Standard production route." plus the tier line.
                        bool advanced=rn.EndsWith("Advanced",StringComparison.Ordinal);
                        r.Description=Text((advanced?"An alternative production route using Genesis materials.":"Standard production route.")+TierNote(r));
                        changed=true;
                        break;
                    }
                }
                // Only recipes that were changed are refreshed.
                if(changed) r.RefreshTranslation();
            }
            foreach(var t in LDB.techs.dataArray)
            {
                bool changed=false;
                if(TechNames.TryGetValue(t.ID,out var name)) { t.Name=Text(name); changed=true; }
                // Desc and Conclusion get the same text.
                if(TechCopy.TryGetValue(t.ID,out var copy)) { t.Desc=Text(copy); t.Conclusion=Text(copy); changed=true; }
                // IDs 2901–2911 become "Drive Engine", with text chosen by level. This replaces
                // any table text for those IDs.
                if(t.ID>=2901&&t.ID<=2911)
                {
                    t.Name=Text("Drive Engine");
                    int level=t.ID-2900;
                    // level = ID − 2900. Levels 1–2 give flight; levels 3–5 give a speed of level
                    // × 1000, so 2904 gives 4000 m/s; level 6 gives warp; levels 7–11 give warp
                    // speed.
                    copy=level<=2?"Develop mecha flight and interplanetary cruising.":level<=5?"Increase maximum cruising speed to "+(level*1000)+" m/s.":level==6?"Unlock mecha warp travel. Maximum non-warp cruising speed remains 5000 m/s.":"Increase mecha warp speed. Maximum non-warp cruising speed remains 5000 m/s.";
                    t.Desc=Text(copy); t.Conclusion=Text(copy); changed=true;
                }
                // Published, visible techs below 2000 get an "Industrial access" section. It lists
                // the distinct tier lines of the recipes they unlock. Unknown recipe IDs are
                // skipped, and a null UnlockRecipes counts as empty.
                if(t.ID<2000&&t.Published&&!t.IsHiddenTech)
                {
                    // Distinct merges equal lines. For example, two unlocked recipes that both
                    // need a tier 3 assembler add "\nRequires a tier 3 assembler or higher." once.
                    var notes=(t.UnlockRecipes??new int[0]).Select(id=>LDB.recipes.Select(id)).Where(r=>r!=null)
                        .Select(r=>TierNote(r)).Where(n=>n.Length>0).Distinct().ToArray();
                    // With no lines, Desc is left as it is, including any section written by an
                    // earlier run.
                    if(notes.Length>0) {
                        copy=L10n.English(t.Desc??"");
                        // Cuts the section an earlier run added, so the new section replaces it
                        // instead of being added a second time. This runs after TechCopy, so it
                        // works on the new text.
                        int remove=copy.IndexOf("\nIndustrial access:",StringComparison.Ordinal); if(remove>=0) copy=copy.Substring(0,remove);
                        copy+="\nIndustrial access:"+string.Concat(notes);
                        t.Desc=Text(copy);
                        // Conclusion gets exactly the same string as Desc.
                        t.Conclusion=t.Desc;
                        changed=true;
                    }
                }
                // Case-insensitive prefix check. The tag is registered with the tech's English
                // name after the renames above, so it follows a changed name.
                if(!string.IsNullOrEmpty(t.IconTag)&&t.IconTag.StartsWith("jose-",StringComparison.OrdinalIgnoreCase))
                {
                    string label=L10n.English(t.Name??"");
                    // Registration is skipped when TagLabels already holds the same label for this
                    // tag.
                    if(!TagLabels.TryGetValue(t.IconTag,out var old)||old!=label)
                    {
                        AstralLocalization.Register(t.IconTag,label,label,label);
                        TagLabels[t.IconTag]=label;
                    }
                }
                if(changed) t.RefreshTranslation();
            }
            // Veins 21–28 take the label of their mining item. For example, a mining item of 8360
            // gives "Germanite" and "Germanite deposit". These veins are refreshed on every run,
            // whether or not the text changed.
            if(LDB.veins!=null&&LDB.veins.dataArray!=null)
                foreach(var vein in LDB.veins.dataArray.Where(v=>v.ID>=21&&v.ID<=28))
                {
                    string label=Label(vein.MiningItem);
                    vein.Name=Text(label);
                    vein.Description=Text(label+" deposit");
                    vein.RefreshTranslation();
                }
            // Looked up by name, so the code runs whether or not that type is loaded. When it is
            // missing, the whole block is skipped.
            var gsType=HarmonyLib.AccessTools.TypeByName("GalacticScale.GSVeinType");
            if(gsType!=null)
            {
                // A missing field, or a value that is not an IDictionary, becomes null, and that
                // dictionary is then left alone.
                var sane=HarmonyLib.AccessTools.Field(gsType,"saneVeinTypes")?.GetValue(null) as System.Collections.IDictionary;
                var insane=HarmonyLib.AccessTools.Field(gsType,"insaneVeinTypes")?.GetValue(null) as System.Collections.IDictionary;
                if(LDB.veins!=null)
                    foreach(var vein in LDB.veins.dataArray.Where(v=>v.ID>=21&&v.ID<=28))
                    { string l=Label(vein.MiningItem); if(sane!=null)sane[l]=(EVeinType)(byte)vein.ID; if(insane!=null)insane[(EVeinType)(byte)vein.ID]=l; }
            }
            // Called once, after the item, recipe, tech and vein passes have all finished.
            RecipeBadges.Invalidate();
        }
    }
}
