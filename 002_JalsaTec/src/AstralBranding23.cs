/*
 * Rebrands item, recipe and tech names and descriptions in the loaded game data by stripping an
 * old brand word and installing fixed Spanish text. Apply walks items, then recipes, then techs.
 * For each entry it reads the currently translated string, decides whether to replace or clean it,
 * and passes every new string through Tr before assigning it. RefreshTranslation is then called
 * only on entries it rewrote or that carry the old brand, so untouched entries keep their state.
 * Names and Descriptions are shared by the item and recipe passes, so editing an item's text here
 * also changes single-result recipe text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalsaTec {
internal static class AstralBranding23 {
 /// <summary>
 /// Whole-word, case-insensitive match on the old brand word, accepting either spelling of the
 /// final vowel; \b keeps it from matching inside longer words.
 /// </summary>
 private static readonly Regex OldBrand=new Regex("\\bjos[eé]\\b",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
 /// <summary>
 /// Phrases that mark a recipe description as outdated text to be replaced. Alternatives such as
 /// the session pattern allow optional whitespace before a digit.
 /// </summary>
 private static readonly Regex OldCopy=new Regex("experimental|provisional|de prueba|sin balance|sesi[oó]n\\s*\\d|RECETAS\\.md|VALORES\\.md|conserva el ID|verificada",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
 /// <summary>
 /// Display names keyed by item ID. Apply gives these priority over brand cleaning, and recipes
 /// with a single result reuse them as their own name.
 /// </summary>
 internal static readonly Dictionary<int,string> Names=new Dictionary<int,string>{
  {8298,"Matriz mercurial"},{8299,"Matriz de confinamiento estelar"},{8250,"Nebulita"},{8251,"Aleación auronebulítica"},
  {8252,"Matriz multicolor"},{8253,"Horno aurítico"},{8254,"Aurita"},{8255,"Concentrado de aurita"},{8256,"Lingote aurítico"},
  {8257,"Placa aurítica"},{8258,"Hilo aurítico"},{8259,"Bobina resonante"},{8260,"Cerámica prismática"},{8261,"Lente fotónica"},
  {8262,"Fibra luminosa"},{8263,"Circuito fotónico"},{8264,"Resonador gravitónico"},{8265,"Núcleo de confinamiento"},
  {8266,"Módulo cuántico"},{8267,"Matriz fotónica"},{8268,"Matriz gravitónica"},{8269,"Ensamblador aurítico"},
  {8270,"Ensamblador nebulítico"},{8271,"Horno nebulítico"},{8272,"Horno preciso"},{8273,"Cinta nebulítica"},
  {8274,"Cinta precisa"},{8275,"Brazo de transferencia de alta capacidad"},{8276,"Horizontita"},{8277,"Neutronita"},
  {8278,"Horizontita procesada"},{8279,"Neutronita refinada"},{8280,"Anillo de horizonte"},{8281,"Bobina de neutrones"},
  {8282,"Matriz estelar"},{8283,"Extractor de petróleo avanzado"},{8284,"Refinería de petróleo avanzada"},
  {8285,"Colisionador de partículas avanzado"},{8286,"Núcleo de confinamiento estelar"},{8287,"Sustrato prismático"},
  {8288,"Argón"},{8289,"Neón"},{8290,"Xenón"},{8291,"Sustrato de kimberlita"},{8292,"Malla de cristal orgánico"},
  {8293,"Anillo de imán unipolar"},{8294,"Blindaje de horizonte"},{8295,"Superconductor neutrónico"},
  {8296,"Celda de gases nobles"},{8297,"Ensamble de confinamiento"}
 };
 /// <summary>
 /// Descriptions keyed by item ID. Items always receive these, and a single-result recipe whose old
 /// description is flagged falls back to its result's entry.
 /// </summary>
 internal static readonly Dictionary<int,string> Descriptions=new Dictionary<int,string>{
  {8298,"Ciencia de fluidos electroactivos, vidrio geotérmico y circuitería radiométrica."},
  {8299,"Ciencia de tritio, circonio y confinamiento de minerales estelares."},
  {8250,"Mineral natural empleado en aleaciones, ciencia fotónica y maquinaria nebulítica."},
  {8251,"Aleación de aluminio, aurita y nebulita empleada en sustratos y componentes industriales."},
  {8252,"Combina las matrices fotónica y gravitónica con un sustrato prismático para investigar nuevas rutas industriales."},
  {8253,"Horno de procesamiento rápido. Fabrica las mismas recetas que los demás hornos; consulta su velocidad y consumo en las estadísticas del edificio."},
  {8254,"Mineral natural que se concentra para fabricar materiales auríticos y componentes ópticos."},
  {8255,"Aurita concentrada para obtener lingotes, cerámica y lentes fotónicas."},
  {8256,"Material aurítico refinado para fabricar placas, hilos y componentes industriales."},
  {8257,"Placa de material aurítico utilizada en electrónica, sustratos y maquinaria."},
  {8258,"Conductor aurítico fino utilizado para fabricar bobinas y fibra luminosa."},
  {8259,"Bobina que combina hilo aurítico con materiales conductores para aplicaciones gravitónicas y estelares."},
  {8260,"Cerámica técnica utilizada en óptica, confinamiento y maquinaria de alto rendimiento."},
  {8261,"Componente óptico utilizado en la fabricación de matrices fotónicas."},
  {8262,"Fibra óptica de materiales auríticos y cerámica prismática, empleada en circuitos y combinadores de fotones."},
  {8263,"Circuito óptico empleado en sustratos y componentes industriales avanzados."},
  {8264,"Resonador de bobina aurítica y nebulita utilizado en ciencia gravitónica y anillos de horizonte."},
  {8265,"Componente de confinamiento utilizado en matrices gravitónicas y maquinaria industrial."},
  {8266,"Módulo de procesamiento avanzado para maquinaria precisa y componentes estelares."},
  {8267,"Matriz científica de óptica aurítica. Inicia la progresión de investigación astral."},
  {8268,"Matriz científica gravitónica para investigar materiales e industria astral."},
  {8269,"Ensamblador de procesamiento rápido. Admite las mismas recetas que los demás ensambladores; consulta su velocidad y consumo en las estadísticas del edificio."},
  {8270,"Ensamblador nebulítico de alta velocidad y mayor demanda eléctrica."},
  {8271,"Horno nebulítico de alta velocidad y mayor demanda eléctrica."},
  {8272,"Horno de precisión para producción intensiva. Requiere una red eléctrica de gran capacidad."},
  {8273,"Cinta transportadora nebulítica. Forma parte de la cadena de mejoras de transporte."},
  {8274,"Cinta transportadora de precisión para líneas de producción de gran caudal."},
  {8275,"Modelo de transferencia conservado para permitir la carga de instalaciones antiguas."},
  {8276,"Mineral exótico presente en sistemas de agujero negro. Se utiliza crudo en rutas Pro o se procesa para la industria estelar."},
  {8277,"Mineral exótico presente en sistemas de estrellas de neutrones. Se utiliza crudo en rutas Pro o se refina para la industria estelar."},
  {8278,"Horizontita procesada para fabricar anillos, blindajes y componentes de confinamiento estelar."},
  {8279,"Neutronita refinada para fabricar bobinas, superconductores y componentes estelares."},
  {8280,"Anillo de materiales de horizonte para maquinaria avanzada y confinamiento estelar."},
  {8281,"Bobina de materiales neutrónicos utilizada en maquinaria y confinamiento estelar."},
  {8282,"Matriz de convergencia estelar utilizada en síntesis universal eficiente, investigación y alternativas de cohetes."},
  {8283,"Extractor de petróleo de alto rendimiento. Debe colocarse sobre un yacimiento de petróleo."},
  {8284,"Refinería de alto rendimiento para procesos petrolíferos, con mayor demanda eléctrica."},
  {8285,"Colisionador de partículas de alto rendimiento, con mayor demanda eléctrica."},
  {8286,"Núcleo de anillo y blindaje de horizonte con módulo cuántico. Su cadena exótica utiliza horizontita, sin neutronita."},
  {8287,"Sustrato de materiales auríticos y nebulíticos utilizado en matrices multicolor."},
  {8288,"Gas noble obtenido mediante separación de inclusiones minerales. Se emplea en componentes estelares."},
  {8289,"Gas noble obtenido mediante separación de inclusiones minerales. Se emplea en componentes estelares."},
  {8290,"Gas noble separado de inclusiones de neutronita refinada."},
  {8291,"Sustrato mineral de kimberlita y materiales de horizonte para blindajes estelares."},
  {8292,"Estructura de cristal orgánico y materiales neutrónicos utilizada en componentes estelares."},
  {8293,"Componente de imanes unipolares y materiales neutrónicos para la industria estelar."},
  {8294,"Blindaje de sustrato de kimberlita, cerámica prismática y horizontita procesada."},
  {8295,"Superconductor de materiales neutrónicos utilizado en equipos precisos y ensamblajes de confinamiento."},
  {8296,"Celda de neón y xenón con vidrio de titanio para el confinamiento neutrónico."},
  {8297,"Ensamble de superconductor, bobina de neutrones y gases nobles. Su cadena exótica utiliza neutronita, sin horizontita."}
 };
 /// <summary>
 /// Null or empty input becomes "" without being registered. Any other string is registered with
 /// the same value in all four arguments and then returned unchanged, so callers can wrap an
 /// assignment in it.
 /// </summary>
 private static string Tr(string value){ if(string.IsNullOrEmpty(value))return ""; AstralLocalization.Register(value,value,value,value); return value; }
 /// <summary>
 /// Null or empty input is returned as is. Otherwise the brand word is deleted, runs of two or more
 /// whitespace characters become one space, and leftover edge spaces, hyphens, em dashes and colons
 /// are trimmed. For example, "Foo — " plus the brand word becomes "Foo — ", which trims to "Foo".
 /// </summary>
 internal static string Clean(string value){ if(string.IsNullOrEmpty(value))return value; return Regex.Replace(OldBrand.Replace(value,""),"\\s{2,}"," ").Trim(' ','-','—',':'); }
 /// <summary>
 /// Three tech IDs get fixed names regardless of their current text; every other tech only has the
 /// brand word cleaned out.
 /// </summary>
 private static string NameForTech(int id,string current){
  if(id==1964)return "Ciencia astral"; if(id==2920)return "Estabilidad orbital I"; if(id==2921)return "Estabilidad orbital II";
  return Clean(current);
 }
 private static bool IsRewrittenTech(int id){return (id>=1964 && id<=1987) || (id>=1988 && id<=1999) || id==2920 || id==2921;}
 internal static void Apply(){
  foreach(ItemProto item in LDB.items.dataArray){
   // The brand check runs on the translated name rather than the raw key, since the brand word
   // appears in the displayed text.
   bool changed=false; string current=Localization.Translate(item.Name??"");
   // A fixed name wins; cleaning applies only to items without an entry that still show the brand
   // word.
   if(Names.TryGetValue(item.ID,out string replacement)){ item.Name=Tr(replacement); changed=true; }
   else if(OldBrand.IsMatch(current)){ item.Name=Tr(Clean(current)); changed=true; }
   if(Descriptions.TryGetValue(item.ID,out string description)){ item.Description=Tr(description); changed=true; }
   // Only items whose Name or Description was reassigned are refreshed.
   if(changed)item.RefreshTranslation();
  }
  foreach(RecipeProto recipe in LDB.recipes.dataArray){
   string current=Localization.Translate(recipe.Name??"");
   // Recipes in this ID range are always renamed, even when nothing matches the brand. Recipes
   // outside it are touched only for brand cleanup.
   if(recipe.ID>=9250 && recipe.ID<=9421) {
    string name=Clean(current);
    // Only non-Explicit recipes with exactly one result borrow that result's item name.
    // Multi-result or Explicit recipes keep the cleaned current name.
    if(recipe.Results.Length==1 && Names.TryGetValue(recipe.Results[0],out string replacement) && !recipe.Explicit) name=replacement;
    // These per-ID overrides run after the lookup above, so they take precedence over a borrowed
    // item name.
    if(recipe.ID==9250)name="Síntesis de nebulita"; if(recipe.ID==9252)name="Fundición de acero"; if(recipe.ID==9253)name="Fundición de hierro"; if(recipe.ID==9255)name="Fundición de hierro mejorada";
    if(recipe.ID==9273)name="Placa aurítica — Advanced"; if(recipe.ID==9274)name="Lingote aurítico — Advanced"; if(recipe.ID==9301)name="Vela solar — Advanced"; if(recipe.ID==9308)name="Matriz universal — Pro"; if(recipe.ID==9330)name="Componente de esfera de Dyson — Advanced"; if(recipe.ID==9340)name="Cohete de descompresor — Estelar"; if(recipe.ID==9341)name="Cohete de ensamblador interestelar — Estelar"; if(recipe.ID==9342)name="Cohete de reconstructor de cristales — Estelar"; if(recipe.ID==9343)name="Cohete portador pequeño — Estelar";
    recipe.Name = Tr(name);
    // The description check, like the name check, looks at translated text.
    string description=Localization.Translate(recipe.Description??"");
    // IDs 9340–9343 share one fixed description, and 9250 has its own. All other recipes in range
    // are rewritten only when their current description matches OldCopy or the brand.
    if(recipe.ID>=9340 && recipe.ID<=9343)recipe.Description=Tr("El lote normal más una matriz estelar produce el doble de cohetes y tarda el doble. Conserva los ingredientes y el combustible de la ruta normal.");
    else if(recipe.ID==9250)recipe.Description=Tr("Convierte 20 unidades de piedra en una nebulita. La nebulita también se obtiene mediante minería de vetas naturales.");
    else if(OldCopy.IsMatch(description) || OldBrand.IsMatch(description))recipe.Description=Tr(recipe.Results.Length==1 && Descriptions.TryGetValue(recipe.Results[0],out string resultDescription)?resultDescription:"Ruta alternativa de fabricación. Consulta los ingredientes, el rendimiento por lote y el tiempo de procesamiento.");
   } else if(OldBrand.IsMatch(current))recipe.Name=Tr(Clean(current));
   // Repeats the conditions under which Name was assigned above, so every rewritten recipe is
   // refreshed and no other.
   if((recipe.ID>=9250 && recipe.ID<=9421) || OldBrand.IsMatch(current))recipe.RefreshTranslation();
  }
  foreach(TechProto tech in LDB.techs.dataArray){
   string current=Localization.Translate(tech.Name??"");
   // The three IDs with fixed names are renamed even if their current name lacks the brand word.
   if(OldBrand.IsMatch(current) || tech.ID==1964 || tech.ID==2920 || tech.ID==2921)tech.Name=Tr(NameForTech(tech.ID,current));
   // Desc and Conclusion are translated, brand-cleaned and re-registered for the rewritten tech
   // range, whether or not they contained the brand word.
   if((tech.ID>=1964 && tech.ID<=1987) || (tech.ID>=1988 && tech.ID<=1999) || tech.ID==2920 || tech.ID==2921){ tech.Desc=Tr(Clean(Localization.Translate(tech.Desc??""))); tech.Conclusion=Tr(Clean(Localization.Translate(tech.Conclusion??""))); }
   // Refreshes every tech whose Desc or Conclusion was rewritten or whose name showed the brand.
   if(IsRewrittenTech(tech.ID) || OldBrand.IsMatch(current))tech.RefreshTranslation();
  }
 }
}}
