/*
 * Holds the integer identifiers that code passes to Rewired for input actions, map categories,
 * players and controller layouts. The attributes attach a category name and friendly name to each
 * id. All values are compile-time constants, so they must stay equal to the ids in the Rewired
 * input configuration or input queries will read the wrong action.
 */
namespace RewiredConsts
{
    // Action
    public static class RewiredAction
    {
        /// <summary>
        /// Action ids are not contiguous, so never derive one from another by arithmetic.
        /// </summary>
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Move Vertical")]
        public const int Vertical = 5;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Move Horizontal")]
        public const int Horizontal = 6;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Fire")]
        public const int Fire = 9;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Aim Vertical")]
        public const int Aim_Vertical = 10;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Aim Horizontal")]
        public const int Aim_Horizontal = 11;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Jump")]
        public const int Jump = 12;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Toggle Magnetic Boots")]
        public const int Toggle_Boots = 13;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Interact")]
        public const int Interact = 14;
        /// <summary>
        /// The friendly name stored for this id is Action0, so name-based listings show that rather
        /// than CycleWeapon.
        /// </summary>
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Action0")]
        public const int CycleWeapon = 15;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Pause")]
        public const int Pause = 16;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Secondary Fire")]
        public const int AltFire = 17;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Crouch")]
        public const int Crouch = 18;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Default", friendlyName = "Gravity Control")]
        public const int Gravity = 19;
        /// <summary>
        /// Menu actions carry the Menu Controls category name, keeping them apart from the Default
        /// gameplay actions above.
        /// </summary>
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Menu Controls", friendlyName = "Move Menu Selection Vertically")]
        public const int Menu_Vertical = 22;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Menu Controls", friendlyName = "Move Menu Selection Horizontally")]
        public const int Menu_Horizontal = 23;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Menu Controls", friendlyName = "Submit menu selection")]
        public const int Submit = 24;
        [Rewired.Dev.ActionIdFieldInfo(categoryName = "Menu Controls", friendlyName = "Cancel menu selection")]
        public const int Cancel = 25;
    }

    // Category
    public static class RewiredCategory
    {
        /// <summary>
        /// These category ids are separate from the categoryName strings in the action attributes;
        /// nothing here links the two.
        /// </summary>
        public const int Default = 0;
        public const int Menu = 2;
    }

    // Player
    public static class RewiredPlayer
    {
        /// <summary>
        /// System uses a large id so it cannot clash with ordinary player ids; Delta, id 0, is the
        /// only other player declared.
        /// </summary>
        [Rewired.Dev.PlayerIdFieldInfo(friendlyName = "System")]
        public const int System = 9999999;
        [Rewired.Dev.PlayerIdFieldInfo(friendlyName = "Delta")]
        public const int Delta = 0;
    }

    // ControllerInputLayout
    public static class InputLayout
    {
        /// <summary>
        /// Each controller type declares only a Default layout, all with id 0, and each id is read
        /// per controller type.
        /// </summary>
        public static class CustomController
        {
            public const int Default = 0;
        }
        public static class Joystick
        {
            public const int Default = 0;
        }
        public static class Keyboard
        {
            public const int Default = 0;
        }
        public static class Mouse
        {
            public const int Default = 0;
        }
    }
}
