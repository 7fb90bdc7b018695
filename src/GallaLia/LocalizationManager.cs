/*
 * Loads the current language's string table from an asset bundle and answers text lookups,
 * replacing {word} tokens with format placeholders or with rich-text sprite tags for the control
 * bound to an action. Init, run from Start, picks the language from the saved setting or the OS.
 * InitAssetFolder then opens the bundle, and LoadCommonTables fills the per-platform StringLookup
 * that every GetText variant reads. ReplaceSubstitutions sends each token through
 * ReplaceMatchedExpression, which resolves the device, asks InputWrapper for the binding and maps
 * its name through the controller and keyboard sprite tables. Language and gamepad changes raise
 * LanguageChanged so listeners fetch text again.
 */
#pragma warning disable 0618
#pragma warning disable 0168

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using GallaLia.Core;
using UnityEngine;
using UnityEngine.Serialization;

using Debug = UnityEngine.Debug;
using Data = GallaLia.Data;
using Random = UnityEngine.Random;

using InputWrapper = QuataNia.Core.InputWrapper;

namespace GallaLia
{
    /// <summary>
    /// Manages localization/globalization of the game
    /// - calculate the language to use
    /// - initialize the TextTable
    /// - provide global access to localization tables
    /// </summary>
    public class LocalizationManager : MonoBehaviour
    {
        public static readonly UnityEngine.SystemLanguage DEFAULT_LANGUAGE = UnityEngine.SystemLanguage.English;
        /// <summary>
        /// Bundle path relative to ASSET_BUNDLE_ROOT, here "text/english". InitAssetFolder builds
        /// every bundle name in the same shape ("text/" plus the lowercased enum name). Comparing a
        /// name with this one therefore tells whether the bundle is the shared English one, which
        /// is reused rather than loaded again and is never unloaded on a language switch.
        /// </summary>
        public static readonly string DEFAULT_ASSET_BUNDLE_NAME = "text/" + UnityEngine.SystemLanguage.English.ToString().ToLower();
        /// <summary>
        /// Folder under StreamingAssets that both bundle loads in InitAssetFolder join with a
        /// bundle name. It is computed once, when the class is first initialised.
        /// </summary>
        public static readonly string ASSET_BUNDLE_ROOT = Path.Combine(Application.streamingAssetsPath, "AssetBundles");

        /// <summary>
        /// Names that ReplaceMatchedExpression treats as a sprite set or as the keyboard rather
        /// than as a controller name to resolve through ControllerSpriteMapping. The check is an
        /// exact, case-sensitive List.Contains. "pc" is not listed because the pc branch replaces
        /// it before this check.
        /// </summary>
        private readonly List<string> PLATFORM_NAMES = new List<string>{ "xbox", "ps4", "steam", "switch", "keyboard" };

        /// <summary>
        /// Raised by the IsUsingGamepad setter when the device kind flips, and by the Language
        /// setter after a reload. Handlers run synchronously inside the setter that raised them.
        /// They should fetch their text again, since both strings and control sprites may have
        /// changed.
        /// </summary>
        public LanguageChangedHandler LanguageChanged;

        /// <summary>
        /// Local copy of InputWrapper's gamepad flag, written each frame by Update and read by
        /// ReplaceMatchedExpression.
        /// </summary>
        private bool _isUsingGamepad = false;
        public bool IsUsingGamepad
        {
            get { return _isUsingGamepad; }
            // Only a real change does anything. The platform key is reset to "pc" so that
            // ReplaceMatchedExpression picks the device afresh, and LanguageChanged is raised so
            // that text showing control sprites can be rebuilt for the new device. Update writes
            // the same value every frame, and those writes are no-ops.
            set
            {
                var wasUsingGamepad = _isUsingGamepad;
                _isUsingGamepad = value;
                if ( wasUsingGamepad != _isUsingGamepad )
                {
                    _platformName = "pc";
                    LanguageChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// English bundle, loaded once by InitAssetFolder and kept loaded. While English is the
        /// current language, _currentAssetBundle points at this same object.
        /// </summary>
        private AssetBundle _defaultBundle;
        /// <summary>
        /// Bundle that LoadCommonTables reads the string file from. It can be null if loading from
        /// file failed, which LoadCommonTables checks for.
        /// </summary>
        private AssetBundle _currentAssetBundle;
        /// <summary>
        /// Name of the bundle now held in _currentAssetBundle, e.g. "text/german". It starts null,
        /// so the first InitAssetFolder call always loads a bundle.
        /// </summary>
        private string _assetBundleName;

        /// <summary>
        /// Token form of the "Interact" substitution. It matches SubPattern, so passing text
        /// containing it through ReplaceSubstitutions yields the sprite for the interact binding.
        /// </summary>
        public static readonly string INTERACT_TOKEN = "{Interact}";
        /// <summary>
        /// The only languages the Language setter accepts. ISOKey names the string file that
        /// LoadCommonTables loads (Strings-&lt;ISOKey&gt;.json) and is the key type of
        /// ControllerSpriteMap.LocalizedName. The dictionary key, lowercased, names the text
        /// bundle, e.g. SystemLanguage.Korean → "text/korean".
        /// </summary>
        public static readonly Dictionary<SystemLanguage, SupportedLanguage> SUPPORTED_LANGUAGES = new Dictionary<SystemLanguage, SupportedLanguage>
            {
                {UnityEngine.SystemLanguage.English, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.English, ISOKey = "en_US", DisplayName = "English"}},
                {UnityEngine.SystemLanguage.German, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.German, ISOKey = "de_DE", DisplayName = "Deutsch"}},
                {UnityEngine.SystemLanguage.Japanese, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.Japanese, ISOKey = "ja_JP", DisplayName = "日本語"}},
                {UnityEngine.SystemLanguage.French, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.French, ISOKey = "fr_FR", DisplayName = "Françias"}},
                {UnityEngine.SystemLanguage.Italian, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.Italian, ISOKey = "it_IT", DisplayName = "Italiano"}},
                {UnityEngine.SystemLanguage.Spanish, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.Spanish, ISOKey = "es_ES", DisplayName = "Español"}},
                {UnityEngine.SystemLanguage.Portuguese, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.Portuguese, ISOKey = "pt_BR", DisplayName = "Portuguesa"}},
                {UnityEngine.SystemLanguage.Korean, new SupportedLanguage(){ Language = UnityEngine.SystemLanguage.Korean, ISOKey = "ko_KR", DisplayName = "한국어"}},
            };

        /// <summary>
        /// Mapping that FindControllerSpriteMap uses for a controller it has never seen. It must
        /// remain a key of ControllerSpriteMapping, or that fallback returns null.
        /// </summary>
        public static readonly string DEFAULT_CONTROLLER = "Xbox One Controller";

        /// <summary>
        /// One row of SUPPORTED_LANGUAGES: the Unity language, its locale key and the name shown
        /// for it.
        /// </summary>
        public class SupportedLanguage
        {
            public SystemLanguage Language;
            public string ISOKey;
            public string DisplayName;
        }

        /// <summary>
        /// Per-controller translation from the control names InputWrapper reports to sprite names
        /// inside the sprite asset named by SpriteSet. GetPlatformControlSprite turns the result
        /// into a rich-text &lt;sprite&gt; tag.
        /// </summary>
        public class ControllerSpriteMap
        {
            /// <summary>
            /// GetPlatformControlSprite writes this into its log messages. Lookups go by the
            /// ControllerSpriteMapping key, not by this field.
            /// </summary>
            public string ControllerName;
            /// <summary>
            /// Sprite asset name written into every tag built from this map.
            /// ReplaceMatchedExpression also switches its platform string to this value once it has
            /// found the map.
            /// </summary>
            public string SpriteSet;
            /// <summary>
            /// Keyed by SupportedLanguage.ISOKey. It is initialised empty, so maps that don't set
            /// it still hold a usable dictionary.
            /// </summary>
            public Dictionary<string, string> LocalizedName = new Dictionary<string, string>();
            /// <summary>
            /// Control name → sprite name within SpriteSet. Every map in ControllerSpriteMapping
            /// builds it with OrdinalIgnoreCase, so "cross button" and "Cross Button" reach the
            /// same row. Several input names may point at one sprite.
            /// </summary>
            public Dictionary<string, string> ControlSprites;
            /// <summary>
            /// Plain text that ReplaceMatchedExpression returns when a control has no sprite. It is
            /// keyed by the raw control name InputWrapper reported, not by the sprite name.
            /// </summary>
            public Dictionary<string, string> ControlSpriteAltText;
            /// <summary>
            /// Control to show when InputWrapper has no gamepad binding for an action;
            /// LookupButtonString consults it. The shown maps cover only ButtonSubmit and
            /// ButtonCancel, so other unbound actions yield null there.
            /// </summary>
            public Dictionary<InputWrapper.ControlId, string> DefaultControlLookup;
            /// <summary>
            /// Second lookup after ControlSprites misses in GetPlatformControlSprite. For the
            /// keyboard, GetKeyboardControlSprite returns these values as finished rich text
            /// instead of wrapping them in a tag.
            /// </summary>
            public Dictionary<string, string> TextControls;
            public HashSet<string> RestrictedControls;
        }

        /// <summary>
        /// One row of Substitutions, describing what a {Key} token turns into.
        /// </summary>
        private class SubstitutionSpec
        {
            /// <summary>
            /// The output only when ControlId is None. For control tokens, every path in
            /// ReplaceMatchedExpression returns a sprite tag or fallback text instead of this
            /// value.
            /// </summary>
            public string Replacement;
            /// <summary>
            /// When set, ReplaceMatchedExpression swaps any "{platform}" inside Replacement for the
            /// resolved sprite set name.
            /// </summary>
            public bool NeedsPlatform;
            /// <summary>
            /// None marks a plain text token. Any other value is the action whose binding is looked
            /// up.
            /// </summary>
            public InputWrapper.ControlId ControlId = InputWrapper.ControlId.None;
            /// <summary>
            /// Chooses GetAxisMapping over GetButtonMapping, and routes the token into the axis
            /// branch, which may show two or four sprites for one action.
            /// </summary>
            public bool IsAxis = false;
        }

        /// <summary>
        /// Token table for SubPattern matches, compared with OrdinalIgnoreCase so {jump} and {Jump}
        /// behave the same. The digit keys map back to their own "{n}" text, so "{0}" to "{16}"
        /// come through the pass as composite-format placeholders. ControlGravity, CycleGravity and
        /// Gravity all resolve to the same AxisGravity binding.
        /// </summary>
        private static readonly Dictionary<string, SubstitutionSpec> Substitutions = new Dictionary<string, SubstitutionSpec>(StringComparer.OrdinalIgnoreCase)
            {
                { "0" , new SubstitutionSpec{ Replacement = "{0}" } },
                { "1" , new SubstitutionSpec{ Replacement = "{1}" } },
                { "2" , new SubstitutionSpec{ Replacement = "{2}" } },
                { "3" , new SubstitutionSpec{ Replacement = "{3}" } },
                { "4" , new SubstitutionSpec{ Replacement = "{4}" } },
                { "5" , new SubstitutionSpec{ Replacement = "{5}" } },
                { "6" , new SubstitutionSpec{ Replacement = "{6}" } },
                { "7" , new SubstitutionSpec{ Replacement = "{7}" } },
                { "8" , new SubstitutionSpec{ Replacement = "{8}" } },
                { "9" , new SubstitutionSpec{ Replacement = "{9}" } },
                { "10" , new SubstitutionSpec{ Replacement = "{10}" } },
                { "11" , new SubstitutionSpec{ Replacement = "{11}" } },
                { "12" , new SubstitutionSpec{ Replacement = "{12}" } },
                { "13" , new SubstitutionSpec{ Replacement = "{13}" } },
                { "14" , new SubstitutionSpec{ Replacement = "{14}" } },
                { "15" , new SubstitutionSpec{ Replacement = "{15}" } },
                { "16" , new SubstitutionSpec{ Replacement = "{16}" } },
                { "Jump", new SubstitutionSpec{ Replacement =  "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonJump } },
                { "MagBoots", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonToggleBoots } },
                { "Interact", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonInteract } },
                { "CycleWeapon", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.AxisCycleWeapon, IsAxis = true } },
                { "AltFire", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonGrenade } },
                { "ControlGravity", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.AxisGravity, IsAxis = true } },
                { "CycleGravity", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.AxisGravity, IsAxis = true } },
                { "Gravity", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.AxisGravity, IsAxis = true } },
                { "Crouch", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonCrouch } },
                { "Fire", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonFire } },
                { "Move", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.AxisHorizontal, IsAxis = true } },
                { "Aim", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.AxisAimHorizontal, IsAxis = true } },
                { "Submit", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonSubmit } },
                { "Cancel", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonCancel } },
                { "Pause", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonPause } },
                { "Options", new SubstitutionSpec{ Replacement = "{control_sprite}", NeedsPlatform = true, ControlId = InputWrapper.ControlId.ButtonOptions } }
            };

        /// <summary>
        /// Gamepad axis name → combined sprite key for both directions of a stick or the mouse. It
        /// uses the default case-sensitive comparer, which is why both capitalisations are listed.
        /// Traced: GetDetailedAxisMapping reports "Left Stick X" first → "Left Stick Both" → an
        /// "xbox" map turns that into &lt;sprite="xbox" name="Left Stick"&gt;.
        /// </summary>
        private static Dictionary<string, string> AxisControlLookup = new Dictionary<string, string>
            {
                { "Left Stick X", "Left Stick Both" },
                { "Left Stick Y", "Left Stick Both" },
                { "left stick x", "Left Stick Both" },
                { "left stick y", "Left Stick Both" },
                { "Right Stick X", "Right Stick Both" },
                { "Right Stick Y", "Right Stick Both" },
                { "right stick x", "Right Stick Both" },
                { "right stick y", "Right Stick Both" },
                { "Mouse X", "Mouse Move" },
                { "Mouse Y", "Mouse Move" },
                { "Mouse Wheel Up", "Mouse Wheel" },
                { "Mouse Wheel Down", "Mouse Wheel Down" }
            };

        /// <summary>
        /// Key names that have a sprite of the same name in the "keyboard" sprite asset.
        /// GetKeyboardControlSprite checks this set first with a case-sensitive match, so "space"
        /// would fall through to KeyboardOverrides. Repeated strings in the initializer are stored
        /// once by the HashSet.
        /// </summary>
        public static readonly HashSet<string> KeyboardSprites = new HashSet<string>
            {
                "Space", "Mouse Move", "Left Shift", "Right Shift", "ESC", "Enter", "Delete", "Return", "Backspace",
                "Tab", "Caps Lock", "Back Quote", "Left Mouse Button", "Right Mouse Button", "Mouse Wheel",
                "Left Alt", "Right Alt", "Left Arrow", "Right Arrow", "Up Arrow", "Down Arrow", "Page Up",
                "Page Down", "Home", "Delete", "End", "Insert", "Numlock", "Left Control",
                "Right Control", "Left Option", "Right Option", "Left Command", "Right Command", "Forward Slash",
                "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U",
                "V", "W", "X", "Y", "Z",
                "0", "1", "2", "3", "4", "5", "6", "7", "8", "9",
                "=", "[", "]", "\\", ";", "'", ",", ".", "+", "-", "*", "/", "-",
                "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12"
            };

        /// <summary>
        /// Keyboard fallbacks that GetKeyboardControlSprite uses after a KeyboardSprites miss.
        /// "Mouse Button 3" borrows the wheel sprite. Buttons 4–16 become finished text: the
        /// left-button sprite followed by the button number, e.g. "Mouse Button 7" → left-button
        /// sprite then 7. These dictionaries use the default case-sensitive comparer.
        /// </summary>
        public static readonly ControllerSpriteMap KeyboardOverrides = new ControllerSpriteMap()
            {
                ControllerName = "Keyboard",
                SpriteSet = "keyboard",
                ControlSprites = new Dictionary<string, string>
                    {
                        {"Mouse Button 3", "Mouse Wheel"}
                    },
                ControlSpriteAltText = new Dictionary<string, string>
                    {
                    },
                TextControls = new Dictionary<string, string>
                    {
                        { "Mouse Button 4", "<sprite=\"keyboard\" name=\"Left Mouse Button\">4" },
                        { "Mouse Button 5", "<sprite=\"keyboard\" name=\"Left Mouse Button\">5" },
                        { "Mouse Button 6", "<sprite=\"keyboard\" name=\"Left Mouse Button\">6" },
                        { "Mouse Button 7", "<sprite=\"keyboard\" name=\"Left Mouse Button\">7" },
                        { "Mouse Button 8", "<sprite=\"keyboard\" name=\"Left Mouse Button\">8" },
                        { "Mouse Button 9", "<sprite=\"keyboard\" name=\"Left Mouse Button\">9" },
                        { "Mouse Button 10", "<sprite=\"keyboard\" name=\"Left Mouse Button\">10" },
                        { "Mouse Button 11", "<sprite=\"keyboard\" name=\"Left Mouse Button\">11" },
                        { "Mouse Button 12", "<sprite=\"keyboard\" name=\"Left Mouse Button\">12" },
                        { "Mouse Button 13", "<sprite=\"keyboard\" name=\"Left Mouse Button\">13" },
                        { "Mouse Button 14", "<sprite=\"keyboard\" name=\"Left Mouse Button\">14" },
                        { "Mouse Button 15", "<sprite=\"keyboard\" name=\"Left Mouse Button\">15" },
                        { "Mouse Button 16", "<sprite=\"keyboard\" name=\"Left Mouse Button\">16" },
                    },
                RestrictedControls = new HashSet<string>{}
            };

        /// <summary>
        /// Sprite names known to exist in each sprite set. GetPlatformControlSprite consults this
        /// only when no ControllerSpriteMap was found. A control name in the platform's set is used
        /// directly as the sprite name; any other name becomes "[name]".
        /// </summary>
        public static readonly Dictionary<string, HashSet<string>> CONTROLLER_SPRITES = new Dictionary<string, HashSet<string>>
            {
                {
                    "ps4", new HashSet<string>
                        {
                            "Circle",
                            "Square",
                            "Triangle",
                            "Cross",
                            "D-Pad",
                            "D-Pad Down",
                            "D-Pad Left",
                            "D-Pad Right",
                            "D-Pad Up",
                            "Left Stick",
                            "LB",
                            "LStickLeft",
                            "LStickRight",
                            "LStickUp",
                            "LStickDown",
                            "Right Stick",
                            "RB",
                            "RStickLeft",
                            "RStickRight",
                            "RStickUp",
                            "RStickDown",
                            "L1",
                            "L2",
                            "R1",
                            "R2",
                            "Options",
                            "Share",
                            "Trackpad Button",
                        }
                },
                {
                    "steam", new HashSet<string>
                        {
                            "A",
                            "B",
                            "X",
                            "Y",
                            "D-Pad",
                            "D-Pad Down",
                            "D-Pad Left",
                            "D-Pad Right",
                            "D-Pad Up",
                            "Back",
                            "Home",
                            "Start",
                            "Right Trackpad",
                            "L1",
                            "L2",
                            "L3",
                            "R1",
                            "R2",
                            "R3",
                            "Left Stick",
                            "Left Stick Left",
                            "Left Stick Right",
                            "Left Stick Up",
                            "Left Stick down",
                            "LB",
                        }
                },
                {
                    "switch", new HashSet<string>
                        {
                            "A",
                            "B",
                            "X",
                            "Y",
                            "Capture",
                            "Home",
                            "- Button",
                            "+ Button",
                            "Directional Controls",
                            "Down Button",
                            "Left Button",
                            "Right Button",
                            "Up Button",
                            "Left Stick",
                            "Left Stick Press",
                            "Left Stick Left",
                            "Left Stick Right",
                            "Left Stick Up",
                            "Left Stick Down",
                            "Right Stick",
                            "Right Stick Press",
                            "Right Stick Left",
                            "Right Stick Right",
                            "Right Stick Up",
                            "Right Stick Down",
                            "L",
                            "R",
                            "SL",
                            "SR",
                            "ZL",
                            "ZR",
                        }
                },
                {
                    "xbox", new HashSet<string>
                        {
                            "A",
                            "B",
                            "X",
                            "Y",
                            "Xbox",
                            "Back",
                            "Menu",
                            "Start",
                            "View",
                            "D-Pad",
                            "D-Pad Down",
                            "D-Pad Left",
                            "D-Pad Right",
                            "D-Pad Up",
                            "Left Shoulder",
                            "Left Trigger",
                            "Right Shoulder",
                            "Right Trigger",
                            "Left Stick",
                            "Left Stick Button",
                            "Left Stick Left",
                            "Left Stick Right",
                            "Left Stick Up",
                            "Left Stick Down",
                            "Right Stick",
                            "Right Stick Button",
                            "Right Stick Left",
                            "Right Stick Right",
                            "Right Stick Up",
                            "Right Stick Down",
                        }
                }
            };

        /// <summary>
        /// Controller names that should use another controller's mapping. This table is consulted
        /// only after a direct ControllerSpriteMapping lookup misses. Keys match exactly and
        /// case-sensitively. FindControllerSpriteMap also adds entries at run time, pointing
        /// unknown controllers at DEFAULT_CONTROLLER; readonly fixes only the reference, not the
        /// contents.
        /// </summary>
        public static readonly Dictionary<string, string> CONTROLLER_ALIAS = new Dictionary<string, string>
            {
                {"Xbox 360 Controller", "Xbox One Controller"},
                {"Sony DualShock 3", "Sony DualShock 4"},
                {"Nintendo Switch Joy-Con™ (Handheld)", "Nintendo Switch Console™"},
                {"Nintendo Switch Joy-Con™ (Dual)", "Nintendo Switch Console™"},
                {"Pro Controller", "Nintendo Switch Pro Controller"},
                {"Joy-Con™ (R)", "Nintendo Switch Joy-Con™ (R)"},
                {"Joy-Con™ (L)", "Nintendo Switch Joy-Con™ (L)"}
            };

        /// <summary>
        /// Controller name, matched case-insensitively as InputWrapper reports it → its sprite
        /// translation. Several controllers share a SpriteSet and differ only in the input names
        /// they accept. For example, one "ps4" map reads "cross button" and another reads "Cross",
        /// and both end at the same "Cross" sprite. ReplaceMatchedExpression and
        /// FindControllerSpriteMap look here first, then through CONTROLLER_ALIAS.
        /// </summary>
        public static readonly Dictionary<string, ControllerSpriteMap> ControllerSpriteMapping =
            new Dictionary<string, ControllerSpriteMap>(StringComparer.OrdinalIgnoreCase)
            {
                { "Sony DualShock 4", 
                    new ControllerSpriteMap
                        {
                            ControllerName = "Sony DualShock 4",
                            SpriteSet = "ps4",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "Circle", "Circle" },
                                    { "Square", "Square" },
                                    { "Triangle", "Triangle" },
                                    { "Cross", "Cross" },
                                    { "L1", "L1" },
                                    { "L2", "L2" },
                                    { "R1", "R1" },
                                    { "R2", "R2" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "LStickLeft", "LStickLeft" },
                                    { "LStickRight", "LStickRight" },
                                    { "LStickUp", "LStickUp" },
                                    { "LStickDown", "LStickDown" },
                                    { "Left Stick Left", "LStickLeft" },
                                    { "Left Stick Right", "LStickRight" },
                                    { "Left Stick Up", "LStickUp" },
                                    { "Left Stick Down", "LStickDown" },
                                    { "Left Stick Button", "LB" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "RStickLeft", "RStickLeft" },
                                    { "RStickRight", "RStickRight" },
                                    { "RStickUp", "RStickUp" },
                                    { "RStickDown", "RStickDown" },
                                    { "Right Stick Left", "RStickLeft" },
                                    { "Right Stick Right", "RStickRight" },
                                    { "Right Stick Up", "RStickUp" },
                                    { "Right Stick Down", "RStickDown" },
                                    { "Right Stick Button", "RB" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Options", "Options" },
                                    { "Share", "Share" },
                                    { "Trackpad", "Touchpad Button" },
                                    { "Touchpad Button", "Touchpad Button" },
                                    { "Touchpad", "Touchpad Button" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                    {"PS Button", "PS"}
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "Cross" },
                                    { InputWrapper.ControlId.ButtonCancel, "Circle" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "PS Button" }
                                }
                        }
                },
                { "Sony Generic Controller", 
                    new ControllerSpriteMap
                        {
                            ControllerName = "Sony Generic Controller",
                            SpriteSet = "ps4",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "circle button", "Circle" },
                                    { "square button", "Square" },
                                    { "triangle button", "Triangle" },
                                    { "cross button", "Cross" },
                                    { "L1 button", "L1" },
                                    { "L2 button", "L2" },
                                    { "R1 button", "R1" },
                                    { "R2 button", "R2" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "LStickLeft", "LStickLeft" },
                                    { "LStickRight", "LStickRight" },
                                    { "LStickUp", "LStickUp" },
                                    { "LStickDown", "LStickDown" },
                                    { "Left Stick Left", "LStickLeft" },
                                    { "Left Stick Right", "LStickRight" },
                                    { "Left Stick Up", "LStickUp" },
                                    { "Left Stick Down", "LStickDown" },
                                    { "L3 button", "LB" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "RStickLeft", "RStickLeft" },
                                    { "RStickRight", "RStickRight" },
                                    { "RStickUp", "RStickUp" },
                                    { "RStickDown", "RStickDown" },
                                    { "Right Stick Left", "RStickLeft" },
                                    { "Right Stick Right", "RStickRight" },
                                    { "Right Stick Up", "RStickUp" },
                                    { "Right Stick Down", "RStickDown" },
                                    { "R3 button", "RB" },
                                    { "D-Pad", "D-Pad" },
                                    { "up button", "D-Pad Up" },
                                    { "down button", "D-Pad Down" },
                                    { "left button", "D-Pad Left" },
                                    { "right button", "D-Pad Right" },
                                    { "OPTIONS button", "Options" },
                                    { "SHARE button", "Share" },
                                    { "Trackpad", "Touchpad Button" },
                                    { "touch pad button", "Touchpad Button" },
                                    { "Circle", "Circle" },
                                    { "Square", "Square" },
                                    { "Triangle", "Triangle" },
                                    { "Cross", "Cross" },
                                    { "L1", "L1" },
                                    { "L2", "L2" },
                                    { "R1", "R1" },
                                    { "R2", "R2" },
                                    { "Left Stick Button", "LB" },
                                    { "Right Stick Button", "RB" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Options", "Options" },
                                    { "Share", "Share" },
                                    { "Touchpad Button", "Touchpad Button" },
                                    { "Touchpad", "Touchpad Button" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                    {"PS Button", "PS"}
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "Cross" },
                                    { InputWrapper.ControlId.ButtonCancel, "Circle" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "PS Button" }
                                }
                        }
                },
                { "Xbox One Controller", 
                    new ControllerSpriteMap
                        {
                            ControllerName = "Xbox One Controller",
                            SpriteSet = "xbox",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "Left Shoulder", "Left Shoulder" },
                                    { "Left Trigger", "Left Trigger" },
                                    { "Right Shoulder", "Right Shoulder" },
                                    { "Right Trigger", "Right Trigger" },
                                    { "Back", "Back" },
                                    { "Xbox", "Xbox" },
                                    { "View", "View" },
                                    { "Menu", "Menu" },
                                    { "Start", "Start" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick Button", "Left Stick Button" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick Button", "Right Stick Button" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Xbox Button" }
                                }
                        }
                },
                { "Xbox 360 Controller", 
                    new ControllerSpriteMap
                        {
                            ControllerName = "Xbox 360 Controller",
                            SpriteSet = "xbox",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "Left Shoulder", "Left Shoulder" },
                                    { "Left Trigger", "Left Trigger" },
                                    { "Right Shoulder", "Right Shoulder" },
                                    { "Right Trigger", "Right Trigger" },
                                    { "Back", "Back" },
                                    { "Start", "Start" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick Button", "Left Stick Button" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick Button", "Right Stick Button" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Xbox Button" }
                                }
                        }
                },
                { "XInput Gamepad 1", 
                    new ControllerSpriteMap
                        {
                            ControllerName = "XInput Gamepad 1",
                            SpriteSet = "xbox",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "Left Shoulder", "Left Shoulder" },
                                    { "Left Trigger", "Left Trigger" },
                                    { "Right Shoulder", "Right Shoulder" },
                                    { "Right Trigger", "Right Trigger" },
                                    { "Back", "Back" },
                                    { "Start", "Start" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick Button", "Left Stick Button" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick Button", "Right Stick Button" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Xbox Button" }
                                }
                        }
                },
                { "Sony DualShock 3",
                    new ControllerSpriteMap
                        {
                            ControllerName = "Sony DualShock 3",
                            SpriteSet = "ps4",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "Circle", "Circle" },
                                    { "Square", "Square" },
                                    { "Triangle", "Triangle" },
                                    { "Cross", "Cross" },
                                    { "L1", "L1" },
                                    { "L2", "L2" },
                                    { "R1", "R1" },
                                    { "R2", "R2" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "LStickLeft", "LStickLeft" },
                                    { "LStickRight", "LStickRight" },
                                    { "LStickUp", "LStickUp" },
                                    { "LStickDown", "LStickDown" },
                                    { "Left Stick Left", "LStickLeft" },
                                    { "Left Stick Right", "LStickRight" },
                                    { "Left Stick Up", "LStickUp" },
                                    { "Left Stick Down", "LStickDown" },
                                    { "LB", "LB" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "RStickLeft", "RStickLeft" },
                                    { "RStickRight", "RStickRight" },
                                    { "RStickUp", "RStickUp" },
                                    { "RStickDown", "RStickDown" },
                                    { "Right Stick Left", "RStickLeft" },
                                    { "Right Stick Right", "RStickRight" },
                                    { "Right Stick Up", "RStickUp" },
                                    { "Right Stick Down", "RStickDown" },
                                    { "RB", "RB" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Options", "Options" },
                                    { "Share", "Share" },
                                    { "Trackpad", "Trackpad" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "Cross" },
                                    { InputWrapper.ControlId.ButtonCancel, "Circle" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "PS Button" }
                                }
                        }
                },
                { "Sony DualShock 2",
                    new ControllerSpriteMap
                        {
                            ControllerName = "Sony DualShock 2",
                            SpriteSet = "ps4",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "Circle", "Circle" },
                                    { "Square", "Square" },
                                    { "Triangle", "Triangle" },
                                    { "Cross", "Cross" },
                                    { "L1", "L1" },
                                    { "L2", "L2" },
                                    { "R1", "R1" },
                                    { "R2", "R2" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "LStickLeft", "LStickLeft" },
                                    { "LStickRight", "LStickRight" },
                                    { "LStickUp", "LStickUp" },
                                    { "LStickDown", "LStickDown" },
                                    { "Left Stick Left", "LStickLeft" },
                                    { "Left Stick Right", "LStickRight" },
                                    { "Left Stick Up", "LStickUp" },
                                    { "Left Stick Down", "LStickDown" },
                                    { "LB", "LB" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "RStickLeft", "RStickLeft" },
                                    { "RStickRight", "RStickRight" },
                                    { "RStickUp", "RStickUp" },
                                    { "RStickDown", "RStickDown" },
                                    { "Right Stick Left", "RStickLeft" },
                                    { "Right Stick Right", "RStickRight" },
                                    { "Right Stick Up", "RStickUp" },
                                    { "Right Stick Down", "RStickDown" },
                                    { "RB", "RB" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Select", "Options" },
                                    { "Share", "Share" },
                                    { "Trackpad", "Trackpad" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "Cross" },
                                    { InputWrapper.ControlId.ButtonCancel, "Circle" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "PS Button" }
                                }
                        }
                },
                {
                    "Nintendo Switch Console™", new ControllerSpriteMap
                        {
                            ControllerName = "Nintendo Switch Console™",
                            SpriteSet = "switch",
                            LocalizedName = new Dictionary<string, string>
                                {
                                    { "en_US", "Joy-Con™" },
                                    { "de_DE", "Joy-Con™" },
                                    { "fr_FR", "Joy-Con™" },
                                    { "it_IT", "Joy-Con™" },
                                    { "es_ES", "Joy-Con™" },
                                    { "pt_BR", "Joy-Con™" },
                                    { "ko_KR", "Joy-Con™" },
                                    { "ja_JP", "Joy-Con™" }
                                },
                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "L", "L" },
                                    { "ZL", "ZL" },
                                    { "SL", "SL" },
                                    { "R", "R" },
                                    { "ZR", "ZR" },
                                    { "SR", "SR" },
                                    { "Directional Controls", "Directional Controls" },
                                    { "Up Button", "Up Button" },
                                    { "Down Button", "Down Button" },
                                    { "Left Button", "Left Button" },
                                    { "Right Button", "Right Button" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick", "Left Stick Press" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick", "Right Stick Press" },
                                    { "Capture", "Capture" },
                                    { "Home", "Home" },
                                    { "- Button", "- Button" },
                                    { "+ Button", "+ Button" }
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Home" }
                                }
                        }
                },
                {
                    "Nintendo Switch Joy-Con™ (L)", new ControllerSpriteMap
                        {
                            ControllerName = "Nintendo Switch Joy-Con™ (L)",
                            SpriteSet = "switch",
                            LocalizedName = new Dictionary<string, string>
                                {
                                    { "en_US", "Joy-Con™" },
                                    { "de_DE", "Joy-Con™" },
                                    { "fr_FR", "Joy-Con™" },
                                    { "it_IT", "Joy-Con™" },
                                    { "es_ES", "Joy-Con™" },
                                    { "pt_BR", "Joy-Con™" },
                                    { "ko_KR", "Joy-Con™" },
                                    { "ja_JP", "Joy-Con™" }
                                },
                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "L", "L" },
                                    { "ZL", "ZL" },
                                    { "SL", "SL" },
                                    { "R", "R" },
                                    { "ZR", "ZR" },
                                    { "SR", "SR" },
                                    { "Directional Controls", "Directional Controls" },
                                    { "Up Button", "Up Button" },
                                    { "Down Button", "Down Button" },
                                    { "Left Button", "Left Button" },
                                    { "Right Button", "Right Button" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick", "Left Stick Press" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick", "Right Stick Press" },
                                    { "Capture", "Capture" },
                                    { "Home", "Home" },
                                    { "- Button", "- Button" },
                                    { "+ Button", "+ Button" }
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Home" }
                                }
                        }
                },
                {
                    "Nintendo Switch Joy-Con (R)", new ControllerSpriteMap
                        {
                            ControllerName = "Nintendo Switch Joy-Con™ (R)",
                            SpriteSet = "switch",
                            LocalizedName = new Dictionary<string, string>
                                {
                                    { "en_US", "Joy-Con™" },
                                    { "de_DE", "Joy-Con™" },
                                    { "fr_FR", "Joy-Con™" },
                                    { "it_IT", "Joy-Con™" },
                                    { "es_ES", "Joy-Con™" },
                                    { "pt_BR", "Joy-Con™" },
                                    { "ko_KR", "Joy-Con™" },
                                    { "ja_JP", "Joy-Con™" }
                                },
                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "L", "L" },
                                    { "ZL", "ZL" },
                                    { "SL", "SL" },
                                    { "R", "R" },
                                    { "ZR", "ZR" },
                                    { "SR", "SR" },
                                    { "Directional Controls", "Directional Controls" },
                                    { "Up Button", "Up Button" },
                                    { "Down Button", "Down Button" },
                                    { "Left Button", "Left Button" },
                                    { "Right Button", "Right Button" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick", "Left Stick Press" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick", "Right Stick Press" },
                                    { "Capture", "Capture" },
                                    { "Home", "Home" },
                                    { "- Button", "- Button" },
                                    { "+ Button", "+ Button" }
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Home" }
                                }
                        }
                },
                {
                    "Joy-Con™ (Dual)", new ControllerSpriteMap
                        {
                            ControllerName = "Joy-Con™ (Dual)",
                            SpriteSet = "switch",
                            LocalizedName = new Dictionary<string, string>
                                {
                                    { "en_US", "Joy-Con™" },
                                    { "de_DE", "Joy-Con™" },
                                    { "fr_FR", "Joy-Con™" },
                                    { "it_IT", "Joy-Con™" },
                                    { "es_ES", "Joy-Con™" },
                                    { "pt_BR", "Joy-Con™" },
                                    { "ko_KR", "Joy-Con™" },
                                    { "ja_JP", "Joy-Con™" }
                                },
                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "L", "L" },
                                    { "ZL", "ZL" },
                                    { "SL", "SL" },
                                    { "R", "R" },
                                    { "ZR", "ZR" },
                                    { "SR", "SR" },
                                    { "Directional Controls", "Directional Controls" },
                                    { "Up Button", "Up Button" },
                                    { "Down Button", "Down Button" },
                                    { "Left Button", "Left Button" },
                                    { "Right Button", "Right Button" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick", "Left Stick Press" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick", "Right Stick Press" },
                                    { "Capture", "Capture" },
                                    { "Home", "Home" },
                                    { "- Button", "- Button" },
                                    { "+ Button", "+ Button" }
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Home" }
                                }
                        }
                },
                {
                    "Nintendo Switch Pro Controller", new ControllerSpriteMap
                        {
                            ControllerName = "Nintendo Switch Pro Controller",
                            SpriteSet = "switch",
                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "L", "L" },
                                    { "ZL", "ZL" },
                                    { "SL", "SL" },
                                    { "R", "R" },
                                    { "ZR", "ZR" },
                                    { "SR", "SR" },
                                    { "Directional Controls", "Directional Controls" },
                                    { "+Control Pad Up", "Up Button" },
                                    { "+Control Pad Down", "Down Button" },
                                    { "+Control Pad Left", "Left Button" },
                                    { "+Control Pad Right", "Right Button" },
                                    { "Up Button", "Up Button" },
                                    { "Down Button", "Down Button" },
                                    { "Left Button", "Left Button" },
                                    { "Right Button", "Right Button" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick", "Left Stick Press" },
                                    { "Right Stick Both", "Right Stick" },
                                    { "Right Stick X", "Right Stick" },
                                    { "Right Stick Y", "Right Stick" },
                                    { "Right Stick Left", "Right Stick Left" },
                                    { "Right Stick Right", "Right Stick Right" },
                                    { "Right Stick Up", "Right Stick Up" },
                                    { "Right Stick Down", "Right Stick Down" },
                                    { "Right Stick", "Right Stick Press" },
                                    { "Capture", "Capture" },
                                    { "Home", "Home" },
                                    { "- Button", "- Button" },
                                    { "+ Button", "+ Button" }
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {},
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {},
                            RestrictedControls = new HashSet<string>
                                {
                                    { "Home" }
                                }
                        }
                },
                { "Steam Controller", 
                    new ControllerSpriteMap
                        {
                            ControllerName = "Steam Controller",
                            SpriteSet = "steam",

                            ControlSprites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "A", "A" },
                                    { "B", "B" },
                                    { "X", "X" },
                                    { "Y", "Y" },
                                    { "L1", "L1" },
                                    { "L2", "L2" },
                                    { "L3", "L3" },
                                    { "R1", "R1" },
                                    { "R2", "R2" },
                                    { "R3", "R3" },
                                    { "Back", "Back" },
                                    { "Home", "Home" },
                                    { "Start", "Start" },
                                    { "D-Pad", "D-Pad" },
                                    { "D-Pad Up", "D-Pad Up" },
                                    { "D-Pad Down", "D-Pad Down" },
                                    { "D-Pad Left", "D-Pad Left" },
                                    { "D-Pad Right", "D-Pad Right" },
                                    { "Right Trackpad", "Right Trackpad" },
                                    { "Right Trackpad Left", "Right Trackpad" },
                                    { "Right Trackpad Right", "Right Trackpad" },
                                    { "Left Stick Both", "Left Stick" },
                                    { "Left Stick X", "Left Stick" },
                                    { "Left Stick Y", "Left Stick" },
                                    { "Left Stick Left", "Left Stick Left" },
                                    { "Left Stick Right", "Left Stick Right" },
                                    { "Left Stick Up", "Left Stick Up" },
                                    { "Left Stick Down", "Left Stick Down" },
                                    { "Left Stick Button", "Left Stick Button" },
                                },
                            ControlSpriteAltText = new Dictionary<string, string>
                                {
                                },
                            DefaultControlLookup = new Dictionary<InputWrapper.ControlId, string>
                                {
                                    { InputWrapper.ControlId.ButtonSubmit, "A" },
                                    { InputWrapper.ControlId.ButtonCancel, "B" },
                                },
                            TextControls = new Dictionary<string, string>
                                {
                                },
                            RestrictedControls = new HashSet<string>
                                {
                                }
                        }
                }
            };

        public class LanguageInfo
        {
            public SystemLanguage language;
            public string nativeLanguageName;
        }

        /// <summary>
        /// One row of the JSON string file, filled in by JsonUtility, hence [Serializable] and
        /// public fields. An empty platform marks a shared string: AddString files it under "pc",
        /// the table that every lookup falls back to.
        /// </summary>
        [Serializable]
        public class StringTableEntry
        {
            public string platform = "";
            /// <summary>
            /// LoadCommonTables stores keys upper-cased, and every lookup method here upper-cases
            /// its key too, so text keys are effectively case-insensitive.
            /// </summary>
            public string key;
            public string value;
        }

        /// <summary>
        /// Top-level shape of Strings-&lt;ISOKey&gt;.json: the language and a flat array of
        /// entries. The JSON field names must match these field names for JsonUtility to fill them.
        /// </summary>
        [Serializable]
        public class StringTable
        {
            public string language;
            public StringTableEntry[] strings;
        }

        /// <summary>
        /// Key → text table for one platform key.
        /// </summary>
        private class PlatformStrings
        {
            public string Platform;
            public Dictionary<string, string> StringTable = new Dictionary<string, string>();
        }

        /// <summary>
        /// Two-level store mapping platform → (key → text), with the "pc" table as the shared
        /// fallback. Keys are compared exactly, so callers pass them upper-cased.
        /// </summary>
        private class StringLookup
        {
            private PlatformStrings _defaultLookup;
            private Dictionary<string, PlatformStrings> _platformTables;

            public StringLookup()
            {
                // Pre-creates the known platforms so each has a table, possibly empty. AddString
                // creates any other platform on demand.
                _platformTables = new Dictionary<string, PlatformStrings>
                {
                    { "pc", new PlatformStrings{ Platform = "pc" } },
                    { "switch", new PlatformStrings{ Platform = "switch" } },
                    { "xbox", new PlatformStrings{ Platform = "xbox" } },
                    { "ps4", new PlatformStrings{ Platform = "ps4" } },
                    { "steam", new PlatformStrings{ Platform = "steam" } }
                };
                // Same object as the "pc" entry, so strings added for "pc" or with no platform
                // land in the fallback table.
                _defaultLookup = _platformTables["pc"];
            }

            public void AddString(string platform, string key, string localized)
            {
                // Entries without a platform are shared strings and go to the fallback table.
                if ( string.IsNullOrEmpty(platform) )
                {
                    platform = "pc";
                }

                PlatformStrings stringLookup;
                // An unseen platform gets its own table. LookupString reaches that table only when
                // asked for that exact platform name.
                if ( !_platformTables.TryGetValue(platform, out stringLookup) )
                {
                    stringLookup = new PlatformStrings{ Platform = platform };
                    _platformTables[platform] = stringLookup;
                }

                // A repeated key overwrites the earlier one, so the last entry for a platform
                // wins.
                stringLookup.StringTable[key] = localized;
            }

            /// <summary>
            /// Resolves a key in two steps: the platform's own table, then the "pc" table. Example:
            /// for platform "switch" and key "UI/PAUSE", a switch entry wins if present; otherwise
            /// the pc entry is returned. Returns null when neither table has the key.
            /// </summary>
            public string LookupString(string platform, string key)
            {
                PlatformStrings stringLookup;
                // An unknown platform name reads straight from the fallback table.
                if ( !_platformTables.TryGetValue(platform, out stringLookup) )
                {
                    stringLookup = _defaultLookup;
                }

                string localizedString;
                if ( !stringLookup.StringTable.TryGetValue(key, out localizedString) )
                {
                    // Second attempt in the shared table. When stringLookup already is that table,
                    // this repeats the same miss and yields null.
                    if ( !_defaultLookup.StringTable.TryGetValue(key, out localizedString) )
                    {
                        localizedString = null;
                    }
                }

                return localizedString;
            }
        }

        /// <summary>
        /// Tables load here, when Unity calls Start on this component, not when Instance creates
        /// it. Until then IsReady is false and GetText(category, key) returns "NOT INITIALIZED".
        /// </summary>
        public void Start()
        {
            Init();
        }

        /// <summary>
        /// Sets the static quitting flag so that Instance stops building a replacement manager
        /// during teardown. IsReady also reports false from then on; nothing in this class clears
        /// the flag.
        /// </summary>
        public void OnDestroy()
        {
            _applicationIsQuitting = true;
        }

        /// <summary>
        /// Each frame, once the app and the shared asset bundles are ready, copies InputWrapper's
        /// gamepad state into IsUsingGamepad. The setter raises LanguageChanged when the state
        /// switches.
        /// </summary>
        private void Update()
        {
            if ( !AppManager.IsReady )
            {
                return;
            }

            // Until this returns true, no device tracking happens, and the check repeats on the
            // next frame.
            if ( !AssetBundleManager.Instance.EnsureCommonAssetBundles() )
            {
                return;
            }

            IsUsingGamepad = InputWrapper.Instance.IsUsingGamepad;
        }

        /// <summary>
        /// Picks the language, then loads the bundle and the tables. Starting from English means
        /// the Language setter below sees a change only when another language is chosen.
        /// </summary>
        private void Init()
        {
            _currentLanguage = UnityEngine.SystemLanguage.English;
            _languageKey = "en_US";
            var systemLanguage = Application.systemLanguage;

            // The saved "Language" setting holds the enum name and defaults to "English". Example:
            // a saved "German" parses to SystemLanguage.German. A value that does not parse falls
            // back to the OS language.
            if ( !Enum.TryParse(Data.Settings.instance.Get("Language", UnityEngine.SystemLanguage.English.ToString()), out systemLanguage) )
            {
                systemLanguage = Application.systemLanguage;
            }

            SupportedLanguage supportedLanguage;
            // For a supported language other than English, the setter already reloads and raises
            // LanguageChanged. For English it sees no change and does nothing.
            if ( SUPPORTED_LANGUAGES.TryGetValue(systemLanguage, out supportedLanguage) )
            {
                Language = supportedLanguage.Language;
            }
            else
            {
                // Reached only for an unsupported language, which the setter logs and rejects,
                // leaving English in force.
                Language = Application.systemLanguage;
            }

            // Loads the bundle and tables for the final language. After a non-English setting the
            // setter's Reload has already done this once, so here InitAssetFolder finds the bundle
            // name unchanged and only the string table is rebuilt.
            InitAssetFolder();

            LoadCommonTables();

            _lastMouseMove = Time.unscaledTime;
        }

        /// <summary>
        /// Returns the display name for a controller. An alias is replaced by its target first. If
        /// the resolved name has a sprite map and a string under "controller/&lt;name&gt;" or the
        /// bare name (both upper-cased), that translation is returned. Otherwise the resolved name
        /// comes back untranslated. Example: "Sony DualShock 3" becomes its alias target, then is
        /// looked up as "CONTROLLER/SONY DUALSHOCK 4".
        /// </summary>
        public string GetLocalizedControllerName(string controllerName)
        {
            string stringAlias;
            if ( CONTROLLER_ALIAS.TryGetValue(controllerName, out stringAlias) )
            {
                controllerName = stringAlias;
            }

            ControllerSpriteMap spriteMap;
            string localizedName;
            if ( ControllerSpriteMapping.TryGetValue(controllerName, out spriteMap) && TryGetSimpleText("controller", controllerName, out localizedName) )
            {
                return localizedName;
            }

            return controllerName;
        }

        /// <summary>
        /// MatchEvaluator for ReplaceSubstitutions, turning one {Key} match into text. Digit keys
        /// return their "{n}" placeholder. Control keys resolve the device in use, ask InputWrapper
        /// which control is bound to the action and return a rich-text sprite tag. When no sprite
        /// exists they return alt text or the control name in brackets.
        /// </summary>
        private string ReplaceMatchedExpression(Match match)
        {
            // Group 1 is the word between the braces, e.g. "Jump" from "{Jump}".
            string keyString = match.Groups[1].Value;

            // Unknown keys lose their braces: "{Foo}" becomes "Foo" in the output, and a warning
            // is logged.
            if ( !Substitutions.ContainsKey(keyString) )
            {
                Debug.LogWarningFormat("Failed to find replacement for {0}", keyString);
                return match.Groups[1].Value;
            }

            SubstitutionSpec subSpec = Substitutions[keyString];
            string replacementText = subSpec.Replacement;

            if ( !_isUsingGamepad )
            {
                SubstitutionSpec keyboardSpec;
                if ( Substitutions.TryGetValue(keyString, out keyboardSpec) )
                {
                    replacementText = keyboardSpec.Replacement;
                }
            }

            // Assumes a gamepad unless the branch below settles on the keyboard. This choice
            // decides which binding set InputWrapper is asked about.
            var controlType = InputWrapper.ControlType.GamePad;
            // In this class every assignment to _platformName sets "pc", so the device is chosen
            // live from InputWrapper in the branch below.
            string requestedPlatform = _platformName;

            if ( requestedPlatform == "pc" )
            {
                // While a gamepad is in use, the controller name InputWrapper reports becomes the
                // platform to resolve below.
                if ( InputWrapper.Instance.IsUsingGamepad )
                {
                    requestedPlatform = InputWrapper.Instance.ControllerType;
                }
                else
                {
                    // otherwise use the default keyboard
                    controlType = InputWrapper.ControlType.KeyboardAndMouse;
                    requestedPlatform = "keyboard";
                }
                // No controller type was reported even though a gamepad is active, so fall back to
                // keyboard sprites and bindings.
                if ( requestedPlatform == null )
                {
                    // ignore, don't change and use pc/keyboard
                    controlType = InputWrapper.ControlType.KeyboardAndMouse;
                    requestedPlatform = "keyboard";
                }
            }
            else
            {
                // With a stored non-pc key, the live controller type is preferred, and the stored
                // key is kept when none is reported.
                requestedPlatform = InputWrapper.Instance.ControllerType;

                if ( requestedPlatform == null )
                {
                    // ignore, don't change
                    requestedPlatform = _platformName;
                }
            }

            // Stays null for the keyboard and for bare sprite-set names. Every later use must
            // handle a null map, which GetPlatformControlSprite does by falling back to
            // CONTROLLER_SPRITES.
            ControllerSpriteMap mapData = null;

            // if the controller name isn't a 'keyboard' one, search the controller mapping for it
            if ( !PLATFORM_NAMES.Contains(requestedPlatform) )
            {
                // A controller name is resolved to its map, directly or through CONTROLLER_ALIAS,
                // and then replaced by the map's SpriteSet. Example: a name that is a
                // ControllerSpriteMapping key becomes that map's set, e.g. "ps4". An unlisted name
                // such as "Acme Pad" finds neither entry, logs a warning and becomes "xbox" with
                // no map.
                if ( !ControllerSpriteMapping.TryGetValue(requestedPlatform, out mapData) )
                {
                    // if we didn't get a controller mapping, check the alias
                    string baseControllerName;
                    if ( CONTROLLER_ALIAS.TryGetValue(requestedPlatform, out baseControllerName) )
                    {
                        ControllerSpriteMapping.TryGetValue(baseControllerName, out mapData);
                    }
                }

                // Once a map is found, the platform becomes its sprite set name, the form that
                // tags and PLATFORM_NAMES use.
                if ( mapData != null )
                {
                    requestedPlatform = mapData.SpriteSet; // is it a sprite map
                }
                else
                {
                    UnityEngine.Debug.LogWarningFormat("Unable to find controller/platform '{0}'", requestedPlatform);
                    // With no map, the "xbox" sprite set is used and mapData stays null, so
                    // sprites come from the name list in CONTROLLER_SPRITES["xbox"].
                    requestedPlatform = "xbox"; // assume its a virtual xbox controller
                }
            }

            // find the right sprite for the control
            if ( subSpec.NeedsPlatform )
            {
                replacementText = replacementText.Replace("{platform}", requestedPlatform);
            }

            // Digit tokens leave here with their "{n}" text untouched.
            if ( subSpec.ControlId == InputWrapper.ControlId.None )
            {
                // the string doesn't process control codes
                return replacementText;
            }

            string controlName;
            // InputWrapper keeps buttons and axes in separate binding tables, and the spec's
            // IsAxis picks which one to ask.
            if ( !subSpec.IsAxis )
            {
                controlName = InputWrapper.Instance.GetButtonMapping(
                    controlType,
                    subSpec.ControlId);
            }
            else
            {
                controlName = InputWrapper.Instance.GetAxisMapping(
                    controlType,
                    subSpec.ControlId);
            }
            // A button action without a button binding may still be bound as an axis, so an empty
            // result retries GetAxisMapping.
            if ( String.IsNullOrEmpty(controlName) )
            {
                controlName = InputWrapper.Instance.GetAxisMapping(
                    controlType,
                    subSpec.ControlId);
            }

            string mappedControlButton = String.Empty;
            // Button path: the bound name is the sprite key. Mouse motion and wheel names are the
            // exception; they are folded into the "Mouse Move" and "Mouse Wheel" sprites.
            if ( !subSpec.IsAxis )
            {
                mappedControlButton = controlName;

                switch ( controlName )
                {
                    case "Mouse X":
                    case "Mouse Y":
                        mappedControlButton = "Mouse Move";
                        break;

                    case "Mouse Wheel Up":
                        mappedControlButton = "Mouse Wheel";
                        break;

                    case "Mouse Wheel Down":
                        mappedControlButton = "Mouse Wheel";
                        break;
                }
            }
            else
            {
                // Axis on the keyboard. The code asks for the per-direction key names and may
                // return two or four key sprites placed side by side.
                if ( requestedPlatform == "keyboard" )
                {
                    switch ( keyString )
                    {
                        // Move combines the vertical and horizontal axes into a group of four
                        // sprites. Indexes 0 and 1 require each list to hold at least two names.
                        // If InputWrapper returned [W, S] for vertical and [A, D] for horizontal,
                        // the result reads W A S D as keyboard sprites.
                        case "Move":
                            List<string> leftRightAxis = new List<string>(2);
                            InputWrapper.Instance.GetDetailedAxisMapping(InputWrapper.ControlId.AxisHorizontal, InputWrapper.ControlType.KeyboardAndMouse, ref leftRightAxis);

                            List<string> upDownAxis = new List<string>(2);
                            InputWrapper.Instance.GetDetailedAxisMapping(InputWrapper.ControlId.AxisVertical, InputWrapper.ControlType.KeyboardAndMouse, ref upDownAxis);

                            return GetKeyboardControlSprite(upDownAxis[0]) + GetKeyboardControlSprite(leftRightAxis[0])
                                                                           + GetKeyboardControlSprite(upDownAxis[1]) + GetKeyboardControlSprite(leftRightAxis[1]);
                        // Aim on keyboard and mouse shows the mouse-move sprite whatever key is
                        // bound.
                        case "Aim":
                            mappedControlButton = "Mouse Move";
                            break;

                        // Other axes: two non-wheel keys become two key sprites side by side, e.g.
                        // Q then E. If either direction is a mouse wheel, the single wheel sprite
                        // stands for both. Any other count falls back to the name GetAxisMapping
                        // returned.
                        default:
                            // _tempAxisList is shared scratch space, so it is cleared before every
                            // fill.
                            _tempAxisList.Clear();
                            InputWrapper.Instance.GetDetailedAxisMapping(subSpec.ControlId, InputWrapper.ControlType.KeyboardAndMouse, ref _tempAxisList);

                            if ( _tempAxisList.Count == 2 )
                            {
                                if ( !_tempAxisList[0].StartsWith("Mouse Wheel", StringComparison.InvariantCulture)
                                     && !_tempAxisList[1].StartsWith("Mouse Wheel", StringComparison.InvariantCulture) )
                                {
                                    return GetKeyboardControlSprite(_tempAxisList[0]) +
                                           GetKeyboardControlSprite(_tempAxisList[1]);
                                }
                                
                                mappedControlButton = "Mouse Wheel";
                            }
                            else
                            {
                                mappedControlButton = controlName;
                            }

                            break;
                    }

                    // Runs for Aim, and for the default case when it did not return. Keypad keys
                    // drop their 7-character "Keypad " prefix, so "Keypad 5" is shown with the
                    // plain "5" key sprite.
                    if ( !string.IsNullOrEmpty(controlName) )
                    {
                        if ( controlName.StartsWith("Keypad ", StringComparison.InvariantCulture) )
                        {
                            mappedControlButton = controlName.Substring(7);
                        }
                        else
                        {
                            // Keys whose name starts with "Right " or "Left ", such as "Right
                            // Shift" or "Left Arrow", are wrapped in the localized ui/RightKey or
                            // ui/LeftKey text, with its {sprite} marker replaced by the key
                            // sprite. Mouse names are excluded. This replaces whatever the switch
                            // above chose; a missing template yields the missing marker.
                            if ( controlName.StartsWith("Right ", StringComparison.InvariantCulture) && !controlName.Contains("Mouse") )
                            {
                                return GetSimpleText("ui", "RightKey").Replace("{sprite}", GetKeyboardControlSprite(controlName));
                            }

                            if ( controlName.StartsWith("Left ", StringComparison.InvariantCulture) && !controlName.Contains("Mouse") )
                            {
                                return GetSimpleText("ui", "LeftKey").Replace("{sprite}", GetKeyboardControlSprite(controlName));
                            }
                        }
                    }
                }
                else
                {
                    // Gamepad axis: the per-direction names decide between one combined stick
                    // sprite and a pair of direction sprites.
                    _tempAxisList.Clear();
                    InputWrapper.Instance.GetDetailedAxisMapping(subSpec.ControlId, InputWrapper.ControlType.GamePad, ref _tempAxisList);

                    // if the axis only has one button, treat it like a button
                    if ( _tempAxisList.Count > 0 )
                    {
                        // When the first name is listed in AxisControlLookup, it stands for the
                        // whole stick: "Right Stick Y" → "Right Stick Both" → the map's "Right
                        // Stick" sprite. On a miss, TryGetValue sets mappedControlButton to null,
                        // and the branches that follow overwrite it.
                        if ( AxisControlLookup.TryGetValue(_tempAxisList[0], out mappedControlButton) )
                        {
                            replacementText = GetPlatformControlSprite(requestedPlatform, mapData, mappedControlButton);
                            // This is empty only when a map exists, since without one
                            // GetPlatformControlSprite always returns a tag or "[name]". So
                            // mapData is non-null when its alt text is read. Without alt text, the
                            // raw control name is returned in brackets.
                            if ( string.IsNullOrEmpty(replacementText) )
                            {
                                string altControlText;
                                if ( mapData.ControlSpriteAltText.TryGetValue(controlName, out altControlText) )
                                {
                                    return altControlText;
                                }

                                return "[" + controlName + "]";
                            }

                            return replacementText;
                        }
                        
                        // Otherwise the first two directions, e.g. a left and a right d-pad press,
                        // are shown as two sprites side by side. A null sprite from either half
                        // adds nothing to the concatenation.
                        if ( _tempAxisList.Count >= 2 )
                        {
                            replacementText = GetPlatformControlSprite(requestedPlatform, mapData, _tempAxisList[0])
                                            + GetPlatformControlSprite(requestedPlatform, mapData, _tempAxisList[1]);

                            return replacementText;
                        }
                        
                        // A single name not in AxisControlLookup falls through with the binding
                        // name from GetAxisMapping.
                        mappedControlButton = controlName;
                    }
                    else
                    {
                        // No directions were reported, so mappedControlButton is still empty. With
                        // a map, the step below then ends in alt text or "[ name]"; without one,
                        // GetPlatformControlSprite returns "[]".
                        Debug.LogFormat(string.Format("Axis mapping for {0} has no mappings", subSpec.ControlId));
                    }
                }
            }

            // Final mapping of one control name for controllers. As above, an empty result implies
            // a map, so mapData is non-null where its alt text is read. The last fallback keeps
            // the raw binding name visible between "[ " and "]".
            if ( requestedPlatform != "keyboard" )
            {
                mappedControlButton = GetPlatformControlSprite(requestedPlatform, mapData, mappedControlButton);
                if ( string.IsNullOrEmpty(mappedControlButton) )
                {
                    string altControlText;
                    if ( mapData.ControlSpriteAltText.TryGetValue(controlName, out altControlText) )
                    {
                        return altControlText;
                    }

                    return "[ " + controlName + "]";
                }
            }
            else
            {
                mappedControlButton = GetKeyboardControlSprite(mappedControlButton);

                // Keyboard control without a sprite: the marker shows the binding name, a slash
                // and nothing after it, e.g. "[x F13/ x]" for F13, which has no keyboard sprite.
                if ( string.IsNullOrEmpty(mappedControlButton) )
                {
                    return "[x " + controlName + "/" + mappedControlButton + " x]";
                }
            }

            return mappedControlButton ?? GetSimpleText("ui", "control_none");
        }

        /// <summary>
        /// Builds the &lt;sprite&gt; tag for one controller control. With a map, it tries
        /// ControlSprites and then TextControls, both keyed by input name, and returns null on a
        /// miss. Without a map, a name listed in CONTROLLER_SPRITES for the platform is used as is;
        /// otherwise "[name]" comes back, so this case never returns null. Example: an "xbox" map
        /// turns "Left Stick X" into &lt;sprite="xbox" name="Left Stick"&gt;.
        /// </summary>
        private static string GetPlatformControlSprite(string platform, ControllerSpriteMap spriteMap, string controlName)
        {
            if ( spriteMap == null )
            {
                Debug.LogFormat("No sprite map getting platform sprite for '{0}' control '{1}'", platform, controlName);

                HashSet<string> spriteMapping;
                if ( CONTROLLER_SPRITES.TryGetValue(platform, out spriteMapping) )
                {
                    if ( spriteMapping.Contains(controlName) )
                    {
                        return $"<sprite=\"{platform}\" name=\"{controlName}\">";
                    }
                }

                return "[" + controlName + "]";
            }

            string controlSprite;
            // TryGetValue leaves controlSprite null on a miss, which the empty checks below
            // handle.
            spriteMap.ControlSprites.TryGetValue(controlName, out controlSprite);

            if ( string.IsNullOrEmpty(controlSprite) )
            {
                Debug.LogFormat("No control sprite for platform {0} map {1} control {2} - trying text", platform, spriteMap.ControllerName, controlName);
                // try to find a text control sprite
                spriteMap.TextControls.TryGetValue(controlName, out controlSprite);
            }

            if ( string.IsNullOrEmpty(controlSprite) )
            {
                Debug.LogFormat("Missing sprite for platform {0} map {1} control {2}", platform, spriteMap.ControllerName, controlName);
                return null;
            }

            // The tag uses the map's SpriteSet, not the platform argument. When a map is given,
            // platform appears only in the log lines.
            return $"<sprite=\"{spriteMap.SpriteSet}\" name=\"{controlSprite}\">";
        }

        /// <summary>
        /// Keyboard counterpart of GetPlatformControlSprite, with three lookups in order. A name in
        /// KeyboardSprites becomes a tag with that name. A KeyboardOverrides sprite alias becomes a
        /// tag with the alias, e.g. "Mouse Button 3" → &lt;sprite="keyboard" name="Mouse
        /// Wheel"&gt;. A KeyboardOverrides text entry is returned as is, since it is already rich
        /// text. Anything else logs a warning and returns null, which adds nothing when callers
        /// concatenate sprites.
        /// </summary>
        private string GetKeyboardControlSprite(string controlName)
        {
            if ( KeyboardSprites.Contains(controlName) )
            {
                return $"<sprite=\"keyboard\" name=\"{controlName}\">";
            }

            string keyboardReplacement = null;
            KeyboardOverrides.ControlSprites.TryGetValue(controlName, out keyboardReplacement);

            if ( !string.IsNullOrEmpty(keyboardReplacement) )
            {
                return $"<sprite=\"keyboard\" name=\"{keyboardReplacement}\">";
            }

            KeyboardOverrides.TextControls.TryGetValue(controlName, out keyboardReplacement);

            if ( string.IsNullOrEmpty(keyboardReplacement) )
            {
                Debug.LogWarningFormat("Missing sprite for keyboard control {0}", controlName);
            }

            return keyboardReplacement;
        }

        /// <summary>
        /// Prepares raw table text for display. Doubled quotes ("") become one, literal backslash-n
        /// pairs become Environment.NewLine, then each {word} goes through
        /// ReplaceMatchedExpression. Example: "Press {Jump} to {0}" keeps {0} and replaces {Jump}
        /// with the jump binding's sprite. A failing step logs and keeps its input; a null source
        /// logs both steps and returns null.
        /// </summary>
        public string ReplaceSubstitutions(string source)
        {
            string processedString = "";
            try
            {
                processedString = source.Replace("\"\"", "\"").Replace("\\n", Environment.NewLine);
            }
            catch ( Exception systemException )
            {
                Debug.LogErrorFormat("Error replacing newline characters in '{0}': {1}", source, systemException.Message);
                processedString = source;
            }

            string localized = "";
            try
            {
                // Every match is resolved separately, so a string with several tokens queries
                // InputWrapper once per token.
                localized = Regex.Replace(processedString, SubPattern, ReplaceMatchedExpression,
                    RegexOptions.CultureInvariant);
            }
            catch ( Exception replaceException )
            {
                Debug.LogException(replaceException);
                Debug.LogErrorFormat("Error replacing substitutions in '{0}': {1}", processedString, replaceException.Message);
                localized = processedString;
            }

            return localized;
        }

        /// <summary>
        /// Fetches a long text entry for the current platform by its upper-cased key. The entry is
        /// trimmed, literal \n pairs become line feeds, and its tokens are substituted. A missing
        /// key logs an error and returns the "[**- MISSING -**]" marker, never null. The tables
        /// must already be loaded, since _lookup is read directly.
        /// </summary>
        public string GetTextFile(string fileKey)
        {
            string textFile = "[**- MISSING -**]";
            textFile = _lookup.LookupString(_platformName, fileKey.ToUpper());
            if ( textFile == null )
            {
                Debug.LogErrorFormat("Missing text asset: {0}", fileKey);
                return "[**- MISSING -**]";
            }

            textFile = textFile.Trim().Replace("\\n", "\n");
            textFile = ReplaceSubstitutions(textFile);

            return textFile;
        }

        /// <summary>
        /// Looks up "category/key" and then the bare key, both upper-cased, without running
        /// substitutions. Example: ("ui", "Pause") tries "UI/PAUSE", then "PAUSE". When both miss
        /// it returns false, with result null.
        /// </summary>
        public bool TryGetSimpleText(string textCategory, string textKey, out string result)
        {
            string key = textCategory + "/" + textKey;
            result = _lookup.LookupString(_platformName, key.ToUpper());
            if ( result == null )
            {
                result = _lookup.LookupString(_platformName, textKey.ToUpper());
            }
            return result != null;
        }

        /// <summary>
        /// Same lookup order as TryGetSimpleText, but it never returns null: a miss logs an error
        /// and yields the missing marker. Text comes back raw, with any {tokens} intact.
        /// ReplaceMatchedExpression relies on that for the LeftKey/RightKey templates, whose
        /// {sprite} marker it fills itself with string.Replace.
        /// </summary>
        public string GetSimpleText(string textCategory, string textKey)
        {
            string key = textCategory + "/" + textKey;

            string result = _lookup.LookupString(_platformName, key.ToUpper());
            if ( result == null )
            {
                result = _lookup.LookupString(_platformName, textKey.ToUpper());
            }
            if ( result == null )
            {
                Debug.LogErrorFormat("Failed to find text {0}/{1}", textCategory, textKey);
                result = "[**- MISSING -**]";
            }

            return result;
        }

        /// <summary>
        /// A key with a slash is split at the first slash and handed to the two-argument overload:
        /// "ui/Pause" → ("ui", "PAUSE"), and "a/b/c" → ("a", "B/C"). That overload never returns
        /// null, so the bare-key lookup and GetTextFile below run only for keys without a slash.
        /// Substitution runs a second time here; digit placeholders map to themselves and sprite
        /// tags contain no braces, so both survive it.
        /// </summary>
        public string GetText(string textKey)
        {
            string text = null;

            var slashIndex = textKey.IndexOf('/');
            if ( slashIndex != -1 )
            {
                string category = textKey.Substring(0, slashIndex);
                string categoryKey = textKey.Substring(slashIndex + 1).ToUpper();
                text = GetText(category, categoryKey);
            }

            if ( text == null )
            {
                var lookupKey = textKey.ToUpper();
                text = _lookup.LookupString(_platformName, lookupKey);
            }

            if ( text == null )
            {
                text = GetTextFile(textKey);
            }

            if ( text != null )
            {
                text = ReplaceSubstitutions(text);
            }
            return text;
        }

        /// <summary>
        /// Lookup order is "CATEGORY/KEY", then "KEY", then GetTextFile on "category/key", which
        /// upper-cases it again and returns the missing marker on failure. Before the tables have
        /// loaded it returns "NOT INITIALIZED".
        /// </summary>
        public string GetText(string textCategory, string textKey)
        {
            string text = null;

            if ( _lookup == null )
            {
                return "NOT INITIALIZED";
            }

            text = _lookup.LookupString(_platformName, (textCategory + "/" + textKey).ToUpper());
            if ( text == null )
            {
                text = _lookup.LookupString(_platformName, textKey.ToUpper());
            }
            if ( text == null )
            {
                text = GetTextFile(textCategory + "/" + textKey);
            }

            if ( text != null )
            {
                text = ReplaceSubstitutions(text);
            }

            return text;
        }

        /// <summary>
        /// The order matters: LoadCommonTables reads the bundle and folder that InitAssetFolder
        /// sets up.
        /// </summary>
        private void Reload()
        {
            InitAssetFolder();
            LoadCommonTables();
        }

        /// <summary>
        /// Makes _currentAssetBundle the text bundle for the current language and resets the
        /// platform key to "pc". Bundle names are "text/" plus the lowercased enum name, e.g.
        /// Japanese → "text/japanese". Languages outside SUPPORTED_LANGUAGES use the English
        /// bundle.
        /// </summary>
        private void InitAssetFolder()
        {
            _platformName = "pc";

            var bundleName = _currentLanguage.ToString();
            if ( !SUPPORTED_LANGUAGES.ContainsKey(_currentLanguage) )
            {
                bundleName = UnityEngine.SystemLanguage.English.ToString();
            }

            var newAssetBundleName = "text/" + bundleName;

            newAssetBundleName = newAssetBundleName.ToLowerInvariant();

            // always keep a default bundle around in case we don't have asset bundle for the specified language
            if ( _defaultBundle == null )
            {
                // The English bundle is loaded on the first call only and is not unloaded here, so
                // returning to English needs no file access.
                _defaultBundle = AssetBundle.LoadFromFile(Path.Combine(ASSET_BUNDLE_ROOT, DEFAULT_ASSET_BUNDLE_NAME));
            }

            // Bundles are swapped only when the language's bundle differs from the current one.
            // The old bundle is unloaded together with its loaded assets (Unload(true)) unless it
            // is the shared English one. Choosing English reuses _defaultBundle instead of loading
            // the file again.
            if ( _assetBundleName != newAssetBundleName )
            {
                // unload the asset bundle so we can push in the new one
                if ( _currentAssetBundle != null && (_assetBundleName != DEFAULT_ASSET_BUNDLE_NAME) )
                {
                    _currentAssetBundle.Unload(true);
                }

                if ( newAssetBundleName == DEFAULT_ASSET_BUNDLE_NAME )
                {
                    _currentAssetBundle = _defaultBundle;
                }
                else
                {
                    _currentAssetBundle = AssetBundle.LoadFromFile(Path.Combine(ASSET_BUNDLE_ROOT, newAssetBundleName));
                }
                _assetBundleName = newAssetBundleName;
            }

            // Path.Combine with a single argument returns that argument, so the asset folder is
            // LOCALIZATION_ROOT.
            _assetFolder = Path.Combine(LOCALIZATION_ROOT);
        }

        /// <summary>
        /// Rebuilds _lookup from Strings-&lt;ISOKey&gt;.json in the current bundle. _lookup is
        /// cleared first, so during loading and after any failure IsReady is false and
        /// GetText(category, key) answers "NOT INITIALIZED". Only _currentAssetBundle is searched;
        /// a file missing there is not looked for in the English bundle.
        /// </summary>
        private void LoadCommonTables()
        {
            _lookup = null;

            string localeKey;
            if ( SUPPORTED_LANGUAGES.TryGetValue(_currentLanguage, out var supportedLanguage) )
            {
                Debug.LogFormat("Loading common tables for {0}", supportedLanguage.ISOKey);
                localeKey = supportedLanguage.ISOKey;
            }
            else
            {
                localeKey = "en_US";
            }

            // Asset path as stored in the bundle: for German, Assets/Data/Text joined with
            // Strings-de_DE.json.
            var assetName = Path.Combine(_assetFolder, "Strings-" + localeKey + ".json");

            // open the text file
            TextAsset jsonText = null;
            if ( _currentAssetBundle != null )
            {
                jsonText = _currentAssetBundle.LoadAsset<TextAsset>(assetName);
            }

            if ( jsonText == null )
            {
                Debug.LogFormat("Failed to find {0} in current asset bundle {1}", assetName, _currentAssetBundle != null ? _currentAssetBundle.name : "<none>");
            }

            if ( jsonText != null )
            {
                // JsonUtility fills the [Serializable] StringTable and StringTableEntry shapes
                // from the file's text.
                StringTable stringTable = JsonUtility.FromJson<StringTable>(jsonText.text);
                if ( stringTable != null )
                {
                    _lookup = new StringLookup();
                    // Platforms are lower-cased to match the StringLookup tables, and keys
                    // upper-cased to match the callers' upper-cased lookups. A later duplicate
                    // overwrites an earlier one.
                    foreach ( var entry in stringTable.strings )
                    {
                        _lookup.AddString(entry.platform.ToLowerInvariant(), entry.key.ToUpper(), entry.value);
                    }
                    return;
                }
            }
            else
            {
                Debug.LogErrorFormat("Missing text lookup file for language {0}", localeKey);
            }
        }

        /// <summary>
        /// Finds the sprite map for a controller name: first as a direct key, then through its
        /// CONTROLLER_ALIAS target. A name without an alias is added to CONTROLLER_ALIAS as an
        /// alias of DEFAULT_CONTROLLER, so the first call logs and later calls resolve silently.
        /// The result is null only when the alias target is not a ControllerSpriteMapping key.
        /// </summary>
        private static ControllerSpriteMap FindControllerSpriteMap(string baseControllerName)
        {
            ControllerSpriteMap spriteMap = null;
            var mappingAlias = baseControllerName;

            if ( !ControllerSpriteMapping.TryGetValue(baseControllerName, out spriteMap) )
            {
                if ( !CONTROLLER_ALIAS.TryGetValue(baseControllerName, out mappingAlias) )
                {
                    Debug.LogFormat("No alias for controller {0} - using default!", baseControllerName);
                    mappingAlias = DEFAULT_CONTROLLER;
                    CONTROLLER_ALIAS.Add(baseControllerName, DEFAULT_CONTROLLER);
                }

                if ( !ControllerSpriteMapping.TryGetValue(mappingAlias, out spriteMap) )
                {
                    Debug.LogFormat("No controller info for {0} - using default!", mappingAlias);
                }
            }

            return spriteMap;
        }

        // Substitution for controller currently in use
        public static string LookupButtonString(InputWrapper.ControlId controlId, string baseControllerType = null)
        {
            // Static, gamepad-only variant of the control lookup: it returns the sprite tag for an
            // action's gamepad binding. It returns null when the action is None, InputWrapper is
            // missing, no controller type is known (the keyboard case), or no sprite is found.
            if ( controlId == InputWrapper.ControlId.None )
            {
                return null;
            }

            if ( InputWrapper.Instance == null )
            {
                Debug.LogErrorFormat("Input Wrapper is not initialized");
                return null;
            }

            string controlName = InputWrapper.Instance.GetButtonMapping(InputWrapper.ControlType.GamePad, controlId);

            // When no controller is passed in, the live controller is used while a gamepad is
            // active, otherwise the last disconnected one, then the last known one. Gamepad glyphs
            // can therefore still be returned after a controller is unplugged.
            if ( String.IsNullOrEmpty(baseControllerType) )
            {
                if ( InputWrapper.Instance.IsUsingGamepad )
                {
                    baseControllerType = InputWrapper.Instance.ControllerType;
                }
                else
                {
                    baseControllerType = InputWrapper.Instance.LastDisconnectedControllerType;
                }

                if ( string.IsNullOrEmpty(baseControllerType) )
                {
                    baseControllerType = InputWrapper.Instance.LastKnownControllerType;
                }
            }

            if ( string.IsNullOrEmpty(baseControllerType) )
            {
                // default to keyboard layout
                return null;
            }

            Debug.LogFormat("Control name for {0} on controller {1} is {2}", controlId, baseControllerType, controlName);

            // An unknown controller resolves to DEFAULT_CONTROLLER's map and gains an alias entry.
            ControllerSpriteMap spriteMap = FindControllerSpriteMap(baseControllerType);
            if ( spriteMap == null )
            {
                return null;
            }

            // An action with no gamepad binding uses the map's default, e.g. ButtonCancel →
            // "Circle" on the ps4 maps or "B" on the xbox maps. Actions without a default give
            // null below.
            if ( string.IsNullOrEmpty(controlName) )
            {
                Debug.LogFormat("No control name found for control {0} - checking default", controlId);

                spriteMap.DefaultControlLookup.TryGetValue(controlId, out controlName);
            }

            if ( string.IsNullOrEmpty(controlName) )
            {
                return null;
            }

            // spriteMap is non-null here, so the result is a tag or null, never the bracketed
            // fallback.
            string mappedControlButton = GetPlatformControlSprite(spriteMap.SpriteSet, spriteMap, controlName);
            if ( mappedControlButton != null )
            {
                return mappedControlButton;
            }

            return null;
        }

        /// <summary>
        /// Static, so it outlives the component. Once OnDestroy sets it, Instance stops creating
        /// managers.
        /// </summary>
        private static bool _applicationIsQuitting = false;
        private static LocalizationManager _instance;
        /// <summary>
        /// Creates a persistent GameObject carrying the manager on first access. Unity's == null is
        /// true for a destroyed component, so without the quitting flag a destroyed manager would
        /// be rebuilt here. The new manager's tables load when Unity calls its Start, not inside
        /// this getter, so callers check IsReady.
        /// </summary>
        public static LocalizationManager Instance
        {
            get
            {
                if ( _instance == null && !_applicationIsQuitting )
                {
                    var singletonObject = new GameObject("LocalizationManager", typeof(LocalizationManager));
                    // Keeps the manager and its loaded bundles across scene loads.
                    GameObject.DontDestroyOnLoad(singletonObject);
                    _instance = singletonObject.GetComponent<LocalizationManager>();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Signature of LanguageChanged. It passes no arguments; listeners read the new state
        /// through Instance.
        /// </summary>
        public delegate void LanguageChangedHandler();

        /// <summary>
        /// Folder inside the bundle that holds the string files, used by LoadCommonTables through
        /// _assetFolder.
        /// </summary>
        private const string LOCALIZATION_ROOT = "Assets/Data/Text";

        private float _lastMouseMove = 0.0f;

        private string _assetFolder = "";
        /// <summary>
        /// Platform key passed to every StringLookup query, so strings stored for that platform win
        /// over the shared pc table.
        /// </summary>
        private string _platformName = "pc";

        private SystemLanguage _currentLanguage;
        /// <summary>
        /// ISO key kept in step with _currentLanguage by Init and the Language setter.
        /// </summary>
        private string _languageKey;

        /// <summary>
        /// Setting an unsupported language logs it and keeps the current one. A real change first
        /// reloads the bundle and tables, then raises LanguageChanged, so handlers already see the
        /// new strings. Setting the current language again does nothing.
        /// </summary>
        public UnityEngine.SystemLanguage Language
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                var wasLanguage = _currentLanguage;
                if ( SUPPORTED_LANGUAGES.TryGetValue(value, out var language) )
                {
                    _currentLanguage = value;
                    _languageKey = language.ISOKey;
                }
                else
                {
                    Debug.LogFormat("Trying to set language to {0}: not a supported language.", value);
                }

                if ( _currentLanguage != wasLanguage )
                {
                    Debug.LogFormat("Current language is now {0}: reloading", _currentLanguage);
                    Reload();
                    LanguageChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Matches one word in braces and captures the word: "{Jump}" captures "Jump". Text such as
        /// "{ Jump }" or "{a-b}" does not match and stays as written.
        /// </summary>
        private readonly string SubPattern = @"\{(\w+)\}";

        #region Use THIS for Text!
        #region TRY USE THIS FOR TEXT!

        /// <summary>
        /// Null until LoadCommonTables succeeds, and again while it reloads. GetText(category, key)
        /// and IsReady check it; the other lookup methods read it directly.
        /// </summary>
        private StringLookup _lookup;

        /// <summary>
        /// True once the tables have loaded and before teardown has begun. Callers should wait for
        /// it before fetching text.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return !_applicationIsQuitting && _lookup != null;
            }
        }

        private const float CONTROLLER_DETECT_INTERVAL = 0.5f;

        /// <summary>
        /// Scratch list for GetDetailedAxisMapping results in ReplaceMatchedExpression. It is
        /// reused across calls and cleared before each fill, so its contents are valid only until
        /// the next token is processed.
        /// </summary>
        private List<string> _tempAxisList = new List<string>(4);
        #endregion
        #endregion
    }
}
