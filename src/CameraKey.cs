/*
 * Names the keys a camera control can be bound to: editing and navigation keys, the letters, the
 * top-row digits and the function keys.
 */
namespace KerbinFauna
{
    public enum CameraKey
    {
        /// <summary>
        /// Values are implicit, starting at 0 and rising in declaration order, so inserting a
        /// member renumbers all later ones.
        /// </summary>
        Tab,
        Return,
        Backspace,
        Delete,
        Insert,
        Home,
        End,
        PageUp,
        PageDown,
        BackQuote,
        Backslash,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Alpha0,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }
}
