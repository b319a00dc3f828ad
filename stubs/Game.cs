// Stand-in for the game, BepInEx, Unity and MonoMod's hooks as far as the mod uses them, not the real programs:
// On hooks chain onto the game's delegate fields; Harmony makes the IL edits.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using LanguageID = InGameTranslator.LanguageID;
using Translator = InGameTranslator;
using GameCustom = RWCustom.Custom;

/// <summary>
/// Imitates the game's translator, BepInEx, and MonoMod's On and IL hooks. Adding an On event wraps
/// the delegate held in a static field, so each hook gets the previous one as orig. Adding an IL
/// event hands a Harmony transpiler to the mod's manipulator through a CodeMatcher-backed
/// ILContext. LoadShortStrings reads the base strings file, then each mods subfolder's copy in name
/// order, with later lines overriding earlier keys.
/// </summary>
public class InGameTranslator
{
    public class LanguageID
    {
        public static List<LanguageID> values = new();
        public static LanguageID English = new(nameof(English), true), Russian = new(nameof(Russian), true);
        public string value;
        public LanguageID(string value, bool register = false) { this.value = value; if (register) values.Add(this); }
    }

    public static List<string> loadedFonts = new();
    public static On.InGameTranslator.orig_LoadFonts LoadFonts = (lang, menu) => loadedFonts.Add(LocalizationTranslator.LangShort(lang));
    public static On.InGameTranslator.orig_UnloadFonts UnloadFonts = lang => loadedFonts.Remove(LocalizationTranslator.LangShort(lang));
    public Dictionary<string, string> shortStrings = new();
    public LanguageID currentLanguage { get; set; } = LanguageID.English;

    static string[] ShortStringsPaths(LanguageID lang)
    {
        string file = $"text/text_{LocalizationTranslator.LangShort(lang)}/strings.txt";
        return Directory.GetDirectories("mods").Order().Select(mod => Path.Combine(mod, file)).Prepend(file).ToArray();
    }

    public void LoadShortStrings()
    {
        string[] paths = ShortStringsPaths(currentLanguage);
        if (!File.Exists(paths[0])) return;
        foreach (string[] pair in paths.SelectMany(File.ReadAllLines).Select(line => line.Split('|', 2)))
            shortStrings[pair[0]] = pair[1];
    }
}

public static class LocalizationTranslator { public static string LangShort(LanguageID lang) => lang.value[..3].ToLower(); }

public class Game { public InGameTranslator inGameTranslator = new(); }

namespace RWCustom
{
    public static class Custom
    {
        public static Game rainWorld;
        public static On.RWCustom.Custom.orig_GetFont GetFont = () => "font";
        public static On.RWCustom.Custom.orig_GetDisplayFont GetDisplayFont = () => "DisplayFont";
    }
}

namespace Menu { public class Menu; }
namespace UnityEngine { public class MonoBehaviour; }

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string GUID = GUID, Name = Name, Version = Version; }
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { protected ManualLogSource Logger = new(); }
    public class ManualLogSource { public void LogError(object data) => Console.Error.WriteLine(data); }
}

namespace MonoMod.Cil
{
    public class ILContext(IEnumerable<CodeInstruction> instructions) : CodeMatcher(instructions);

    public class ILCursor(ILContext il)
    {
        public int Index { get => il.Pos; set => il.Start().Advance(value); }
        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) =>
            il.MatchStartForward(predicates.Select(match => new CodeMatch(x => match(new(x)))).ToArray()).IsValid;
        public void RemoveRange(int count) => il.RemoveInstructions(count);
        public void Emit(Mono.Cecil.Cil.OpCode opcode, object operand) =>
            il.InsertAndAdvance(new CodeInstruction((OpCode)typeof(OpCodes).GetField(opcode.Code.ToString()).GetValue(null), operand));
    }

    public class Instruction(CodeInstruction instruction) : CodeInstruction(instruction)
    {
        public bool MatchCall(out MethodBase method) { method = operand as MethodBase; return opcode == OpCodes.Call; }
        public bool MatchCall(string typeFullName, string name) => MatchCall(out MethodBase method) && method.DeclaringType.FullName == typeFullName && method.Name == name;
        public bool MatchStloc(out int index) => MatchLocal(this.IsStloc(), out index);
        public bool MatchLdloc(out int index) => MatchLocal(this.IsLdloc() && !opcode.Name.StartsWith("ldloca"), out index);
        public bool MatchLdelemRef() => opcode == OpCodes.Ldelem_Ref;
        public bool MatchBrtrue(out Label? label) => this.Branches(out label) && opcode.Name.StartsWith("brtrue");
        public bool MatchRet() => opcode == OpCodes.Ret;
        public bool MatchLdcI4(out int value)
        {
            bool match = opcode.Name.StartsWith("ldc.i4");
            // ldc.i4.m1 to ldc.i4.8 carry the value in the opcode.
            value = !match ? 0 : operand != null ? Convert.ToInt32(operand) : opcode.Value - OpCodes.Ldc_I4_0.Value;
            return match;
        }
        bool MatchLocal(bool match, out int index) { index = match ? this.LocalIndex() : -1; return match; }
    }
}

namespace MonoMod.RuntimeDetour
{
    public static class HookEndpointManager
    {
        static Dictionary<MethodBase, Action<ILContext>> manipulators = new();

        public static void Modify(MethodInfo method, Action<ILContext> manipulator)
        {
            // Only one manipulator is kept per method, so a later one replaces an earlier one,
            // while MonoMod runs every IL hook added to a method.
            manipulators[method] = manipulator;
            new Harmony(nameof(HookEndpointManager)).Patch(method, transpiler: new(typeof(HookEndpointManager), nameof(Transpiler)));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            ILContext il = new(instructions);
            manipulators[original](il);
            return il.Instructions();
        }
    }
}

namespace On
{
    public static class InGameTranslator
    {
        public delegate void orig_LoadFonts(LanguageID lang, Menu.Menu menu);
        public delegate void orig_UnloadFonts(LanguageID lang);
        /// <summary>
        /// Removing a hook does nothing in this stub, unlike MonoMod, where removing the handler
        /// undoes the hook.
        /// </summary>
        public static event Action<orig_LoadFonts, LanguageID, Menu.Menu> LoadFonts { add { orig_LoadFonts orig = Translator.LoadFonts; Translator.LoadFonts = (lang, menu) => value(orig, lang, menu); } remove { } }
        public static event Action<orig_UnloadFonts, LanguageID> UnloadFonts { add { orig_UnloadFonts orig = Translator.UnloadFonts; Translator.UnloadFonts = lang => value(orig, lang); } remove { } }
    }
}

namespace On.RWCustom
{
    public static class Custom
    {
        public delegate string orig_GetFont();
        public delegate string orig_GetDisplayFont();
        public static event Func<orig_GetFont, string> GetFont { add { orig_GetFont orig = GameCustom.GetFont; GameCustom.GetFont = () => value(orig); } remove { } }
        public static event Func<orig_GetDisplayFont, string> GetDisplayFont { add { orig_GetDisplayFont orig = GameCustom.GetDisplayFont; GameCustom.GetDisplayFont = () => value(orig); } remove { } }
    }
}

namespace IL
{
    public static class InGameTranslator
    {
        public static event Action<ILContext> LoadShortStrings { add => HookEndpointManager.Modify(typeof(Translator).GetMethod(nameof(LoadShortStrings)), value); remove { } }
    }
}
