// The start: plays the game's and the mod loader's part, switching to each language named.
using RWCustom;

new RWModTest.TheTestMod().OnEnable();
InGameTranslator translator = (Custom.rainWorld = new Game()).inGameTranslator;
foreach (string name in args)
{
    InGameTranslator.UnloadFonts(translator.currentLanguage);
    translator.currentLanguage = InGameTranslator.LanguageID.values.First(lang => lang.value == name);
    InGameTranslator.LoadFonts(translator.currentLanguage, null);
    translator.shortStrings.Clear();
    translator.LoadShortStrings();
    Console.WriteLine($"{name}: {string.Join(",", InGameTranslator.loadedFonts)} {Custom.GetFont()} {Custom.GetDisplayFont()} {string.Join(" ", translator.shortStrings)}");
}
