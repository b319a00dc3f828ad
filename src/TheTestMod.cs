/*
 * Adds a Ukrainian language to Rain World's translator that borrows the Russian fonts. Font hooks
 * turn a Ukrainian selection into Russian before the game's code runs, and let other languages
 * pass through. An IL patch on LoadShortStrings replaces an early return on a missing file with a
 * step that drops missing paths from an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod;
using UnityEngine;
using BepInEx;
using MonoMod.RuntimeDetour;
using IL;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using System.Reflection;
using On;
using RWCustom;
using System.IO;

namespace RWModTest
{
    [BepInPlugin("obromex.testmod", "TheTestMod", "1.0")]
    public class TheTestMod : BaseUnityPlugin
    {
        public static InGameTranslator.LanguageID Ukrainian = new(nameof(Ukrainian), true);

        public void OnEnable()
        {
            IL.InGameTranslator.LoadShortStrings += InGameTranslator_LoadShortStrings;
            On.InGameTranslator.LoadFonts += InGameTranslator_LoadFonts;
            On.InGameTranslator.UnloadFonts += InGameTranslator_UnloadFonts;
            On.RWCustom.Custom.GetFont += Custom_GetFont;
            On.RWCustom.Custom.GetDisplayFont += Custom_GetDisplayFont;
        }

        private string Custom_GetDisplayFont(On.RWCustom.Custom.orig_GetDisplayFont orig)
        {
            // Reuses the Russian display font name, so Ukrainian draws with the same font asset
            // that LoadFonts loads for it.
            if (Custom.rainWorld.inGameTranslator.currentLanguage == Ukrainian)
            {
                return "DisplayFont" + LocalizationTranslator.LangShort(InGameTranslator.LanguageID.Russian);
            }
            return orig();
        }

        private string Custom_GetFont(On.RWCustom.Custom.orig_GetFont orig)
        {
            if (Custom.rainWorld.inGameTranslator.currentLanguage == Ukrainian)
            {
                return "font" + LocalizationTranslator.LangShort(InGameTranslator.LanguageID.Russian);
            }

            return orig();
        }

        private void InGameTranslator_UnloadFonts(On.InGameTranslator.orig_UnloadFonts orig, InGameTranslator.LanguageID lang)
        {
            // Swapping lang before orig keeps unloading paired with LoadFonts, which loaded the
            // Russian fonts for Ukrainian.
            if (lang == Ukrainian)
                lang = InGameTranslator.LanguageID.Russian;
            orig(lang);
        }

        private void InGameTranslator_LoadFonts(On.InGameTranslator.orig_LoadFonts orig, InGameTranslator.LanguageID lang, Menu.Menu menu)
        {
            if (lang == Ukrainian)
                lang = InGameTranslator.LanguageID.Russian;
            orig(lang, menu);
        }

        private void InGameTranslator_LoadShortStrings(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int paths = -1;
            // Matches code that stores a path array in a local, checks one element with
            // File.Exists and returns if it is missing; paths gets that local's index.
            if (!cursor.TryGotoNext(
                x => x.MatchCall(nameof(InGameTranslator), "get_currentLanguage"),
                x => x.MatchCall(out _),
                x => x.MatchStloc(out paths),
                x => x.MatchLdloc(out _),
                x => x.MatchLdcI4(out _),
                x => x.MatchLdelemRef(),
                x => x.MatchCall("System.IO.File", "Exists"),
                x => x.MatchBrtrue(out _),
                x => x.MatchRet())) 
            {
                Logger.LogError("Patch error: InGameTranslator_LoadShortStrings");
                return;
            }

            // Skips the two calls and the stloc so the array store stays, then removes the element
            // test, branch and ret.
            cursor.Index += 3;
            cursor.RemoveRange(6);
            // Passes the local by reference so the helper can replace the array that the rest of
            // the method reads.
            cursor.Emit(OpCodes.Ldloca, paths);
            cursor.Emit(OpCodes.Call, typeof(TheTestMod).GetMethod(nameof(FilterNonexistentFiles), BindingFlags.Static | BindingFlags.NonPublic));
        }

        private static void FilterNonexistentFiles(ref string[] files)
        {
            // Keeps only existing paths and swaps the array in only when something was dropped:
            // three paths with one missing become two, and an empty array is left as it is.
            List<string> list = new(files);
            list.RemoveAll(p => !File.Exists(p));
            if (list.Count != files.Length)
                files = list.ToArray();
        }

    }
}
