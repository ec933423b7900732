/*
 * Holds only static data for finding and cleaning up leftovers of an older mod set: intro movie
 * names, two size values, a Czech warning text about blank intro videos, and a map from
 * game-relative paths to accepted SHA-256 hashes. The class has no methods, so every check against
 * this data is done by its callers. The path map is built with StringComparer.OrdinalIgnoreCase,
 * so a lookup matches regardless of letter case but still needs the same forward-slash separators
 * and the same relative form. Each map value is an array, so one path can accept several hashes;
 * some entries hold a single "*" in place of a hash.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MoriaModLauncher
{
    // Detekce + úklid ZBYTKŮ po starém mod-repo (Nexus collection).
    public static class NexusLeftovers
    {
        /// <summary>
        /// Ten bare names with no folder or extension: the same five suffixes appear once under the
        /// MOV_ prefix and once under MOVVP9_. A caller that checks files on disk has to add the
        /// folder and extension itself, and a new movie must be added under both prefixes to keep
        /// the two families in step.
        /// </summary>
        public static readonly string[] IntroMovies = new string[]
        {
            "MOV_Cinematic1_nofade", "MOV_Logo_FreeRangeGames", "MOV_Logo_MiddleEarthEnterprises",
            "MOV_Logo_NorthBeachGames", "MOV_UE4_Moving_Logo_1080_60",
            "MOVVP9_Cinematic1_nofade", "MOVVP9_Logo_FreeRangeGames", "MOVVP9_Logo_MiddleEarthEnterprises",
            "MOVVP9_Logo_NorthBeachGames", "MOVVP9_UE4_Moving_Logo_1080_60",
        };
        /// <summary>
        /// Two long values kept in a fixed array; readonly only stops the field from being
        /// reassigned, so the elements themselves stay writable and a change made by any code is
        /// seen by every reader.
        /// </summary>
        public static readonly long[] StubSizes = new long[] { 1828, 2834 };

        // Start-warning z Nexus intro-video stubu: prázdná videa z black-screen-na-startu.
        public const string StubMoviesMessage =
            "POZOR: úvodní videa hry jsou pořád nahrazená prázdnými soubory ze starého modu IntroSkip (Nexus).\n\n" +
            "S prázdným videem se hra při startu může zaseknout na černé obrazovce (nejde ani přeskočit).\n" +
            "Sada Czech Universe originální intra nechává a dovolí je přeskočit (Enter / Esc / libovolná klávesa), ale k tomu\n" +
            "musí být originální videa zpátky. Ověř soubory hry (nic jiného se nemaže, mody zůstanou):\n" +
            "  • Epic Games Launcher: Knihovna → Return to Moria → … → Spravovat → Ověřit\n" +
            "  • Steam: Return to Moria → Vlastnosti → Nainstalované soubory → Ověřit integritu herních souborů\n\n" +
            "Potom spusť H-Launcher a znovu klikni na Synchronizovat. (Pokud už je hra zaseknutá na černé obrazovce, ukonči ji ve Správci úloh a ověř soubory.)";

        // Soubory Nexus mod-repa (relativně ke hře) a jejich SHA-256.
        public static readonly Dictionary<string, string[]> Files = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { @"Moria/Binaries/Win64/Mods/AutoStore/enabled.txt", new[] { "f1945cd6c19e56b3c1c78943ef5ec18116907a4ca1efc40a57d48ab1db7adfc5" } },
            { @"Moria/Binaries/Win64/Mods/AutoStore/options.txt", new[] { "96a256b7de44691b07f792ef547895dd46b3db907134fe13de4164f8d33c3732" } },
            { @"Moria/Binaries/Win64/Mods/AutoStore/Scripts/main.lua", new[] { "27fe9e838ca283662a88d0227abcdfa736de0417949f8fb9f549b2103458525a" } },
            { @"Moria/Binaries/Win64/Mods/AutoStore/strings.txt", new[] { "333852df23396e830824efd0664bbb8f0cab947b3226d063875bf6941a90e37a" } },
            { @"Moria/Content/Paks/LogicMods/AutoStore.pak", new[] { "8f73031d610621571f055df639d51e1d6d6e9b9757b64621b0329a6575436ce5", "e506cdf5f6ec3c6a5b3facbfb8880fe1602007ab67854ed88bb402b8ea22022c" } },
            { @"Moria/Content/Paks/LogicMods/AutoStore.ucas", new[] { "5987a72961b7470615e286fcdf577dafbbe86a8424e8aa864a87e916079b05e2" } },
            { @"Moria/Content/Paks/LogicMods/AutoStore.utoc", new[] { "8d127d3a66db8bc113189d663dd22cf7f22e98894422e3d61e0df96eedd007bf" } },
            { @"Moria/Content/Paks/~mods/z_EnemyHealthBar_P.ini", new[] { "67c576ed9bac4ed977bf238981cf74c46d17f414d94214f17c64e5d842da645c" } },
            { @"Moria/Content/Paks/~mods/z_EnemyHealthBar_P.pak", new[] { "75e7144577253917f6da7312ef5e585b12fb728226a22b0938323751a6b555cd" } },
            { @"Moria/Content/Paks/~mods/z_EnemyHealthBar_P.settings.lua", new[] { "106a316ecea67f8163078ff07d6a75f687900e8e463a5c9083439c1245104bd0" } },
            { @"Moria/Content/Paks/~mods/z_EnemyHealthBar_P.ucas", new[] { "f62bd43f1255506963341bc121dc400a34e3cfed3424af8d7c040628770e3b15" } },
            { @"Moria/Content/Paks/~mods/z_EnemyHealthBar_P.utoc", new[] { "2b600b10d40316614980b3b059f15a5779e878d531398af323fc3e573a273f9a" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/chat_prompt_display.lua", new[] { "60a55a51b8b8bff3e5626bd4bbcf4b0cf83cb19f5f91fa8458184f926bb90a21" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/chat_prompt_listener.lua", new[] { "c6df7afcfe23c5a9636d873f76aa0b9f53b44685d6e7f297d793f0e1eb03f559" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/debug_flag.lua", new[] { "25712167ce722b4ee26628e97f0cb8f344b8449288a27bf9a131a9f59f5183b7" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/dwarf_states.lua", new[] { "76ef0ca2897cc8a4f1bd0c22c070b281d952b96caab0679d58fd792a8e30c8cd" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/held_object.lua", new[] { "9f2f24ad35e27ea3fcf32c21b66f79a837d6146dd79220b794a70702e9ea20c1" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/logger.lua", new[] { "e050b5c52afb9b8229abc51a6f3718adbe077193984a0fd6041267efc07c583d" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/main.lua", new[] { "bc9b22e068f96023fc5b4ee5192e151fdf852dcdc21d0ac7239c4058aa904118" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/reveal_state.lua", new[] { "489bebe79b98c4bf97c27837eeea70affe172084848b98cc637b7847d8dee17c" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/sneak_states.lua", new[] { "196b5a02942d09085ba9aadd872740308ab590a5244f9750e4abed6448a48ab3" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/Scripts/version.lua", new[] { "22530eebb5bc8374aa8d6dcb85aae9fbe50ea153d89207249134303e1610a8f0" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/HideChatPrompt/enabled.txt", new[] { "*" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/annotated_ini.lua", new[] { "759df1f7f54c41ef0a631c320923459eedbb2b4c851f16a49c3d35417684ea44" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/api.lua", new[] { "a0b677c7c87f231f7406344930b13df28211b58d2b511f291de6c70649dfa2cd" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/config_file.lua", new[] { "664b83ccddbd45740a57549e2c53a7729c238d7c7d78bfebf520ef4b8956f6e1" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/definitions.lua", new[] { "cee35f60325869bf86b3e72280ff9f214c897d1dc5e672292eb8a3d52cd0595f" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/keybind.lua", new[] { "c5c5d814350d38d084ef2b12dc6b848bf331a207bb60b40eca9aee90a94abdf6" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/live_bridge.lua", new[] { "b545f6d235d423b3719bb59fa0e06ec3a77496d818a1d42a240f867b2c1a0251" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/main.lua", new[] { "5fb9a59a821106802e5dd396ddce7fc4f791cc546f881312020f5040794820fe" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/native_page.lua", new[] { "ceadf218667809b584c84a4c0a459180e0474f87dd02330b319bd1a4328be209" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/registry.lua", new[] { "27531a63469f112b994a9b7ccd084b0cc5d2c39c342a8d113105a2c809232238" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/Scripts/ui.lua", new[] { "34a44a0db9a3ddca4373dc4abc89bb56939edd7009fcdb135c947e65b01142dc" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/MoriaModSettings/enabled.txt", new[] { "*" } },
            { @"Moria/Content/Paks/~mods/z_MoriaModSettings_P.pak", new[] { "75e7144577253917f6da7312ef5e585b12fb728226a22b0938323751a6b555cd" } },
            { @"Moria/Content/Paks/~mods/z_MoriaModSettings_P.ucas", new[] { "8babcea48fc21721c0b8570a7d0ae07b322cc2711d5f37a28de2f4c1d5a38af8" } },
            { @"Moria/Content/Paks/~mods/z_MoriaModSettings_P.utoc", new[] { "b4f139000b60edc54b812a4bf2358cb112c09fdd82899ef7d13adca0edec75c1" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/adapter.lua", new[] { "0a876d0d58401d2d4a10b859d64bb2f6492f9c4406218ca1cd0c0a44b7172eb6" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/armor_core.lua", new[] { "19921d8015086ddea94c7dd9d650b0742bd05bffd3a2dea138448ddd3e50cc2f" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/armor_rows.lua", new[] { "ff6bfe55d8795ae6a28dc3cae470fc34aaaf19becdcd78894d16821072f018b6" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/core.lua", new[] { "86d192d1856df597edbee5889377fb88766fdfd992e2f4112d98509d6307b341" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/layout.lua", new[] { "4ca83181ac1b9730bb894d838b768883a2587e4ceac64ae8ca646fe54c1e1a93" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/main.lua", new[] { "89658a3d1692d688cd19b111fd6d8bd3eaea4f34d5fdd7e66da339cf9f4cea4c" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/recipe.lua", new[] { "e7b6bf8a86d4f3dcfc7c683a53785793140abf621506977aec58038f3e026f3a" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/settings.lua", new[] { "c2ae25566a8fe4689c81fd671b33fb893418e6028c49f9151edfe64c2cc12f61" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/Scripts/weapon_rows.lua", new[] { "08ef0a5cd836d7a876822eb87528963949db63dbb8ff1d311df311459faafae1" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/enabled.txt", new[] { "*" } },
            { @"Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/settings.ini", new[] { "d9a665451e46ffbd677fb9fdb89f9ccb2a9f54af927ca5da409068f4f56eabc5" } },
            { @"Moria/Content/Paks/~mods/z_WeaponStats_Bridge_P.pak", new[] { "75e7144577253917f6da7312ef5e585b12fb728226a22b0938323751a6b555cd" } },
            { @"Moria/Content/Paks/~mods/z_WeaponStats_Bridge_P.ucas", new[] { "b6edf4c0dddba569e6967222c45d80e4410d92ee2e740e842c5bb82584c5893e" } },
            { @"Moria/Content/Paks/~mods/z_WeaponStats_Bridge_P.utoc", new[] { "19e21800495225ccb944c9fef7cbaf5a0a3364865d800bb535530b89143aab95" } },
            { @"Moria/Content/Paks/~mods/z_WeaponStats_Tooltip_P.pak", new[] { "75e7144577253917f6da7312ef5e585b12fb728226a22b0938323751a6b555cd" } },
            { @"Moria/Content/Paks/~mods/z_WeaponStats_Tooltip_P.ucas", new[] { "7e925f54bafc639a7a1ec2ecb48cf9fa0465f4d319f06a13d2d9e1d647d26e1e" } },
            { @"Moria/Content/Paks/~mods/z_WeaponStats_Tooltip_P.utoc", new[] { "4fae2bd796664c9f99c4677ed093186a697b6fd4d05c4717e61fe978b1582f15" } }
        };
    }
}
