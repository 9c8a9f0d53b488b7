/*
 * Holds one action instance's mouse configuration: the cursor target and wheel turn for clockwise
 * and counterclockwise rotation, the minimum interval between handled events, and what a press
 * does. The defaults here match the fallbacks in Program.ParseMouseEncoderSettings, and a plain
 * new instance is used whenever no settings have arrived for a context.
 */
namespace TorlaVel;

internal class MouseEncoderSettings
{
    public bool CwMoveEnabled { get; set; } = true;
    public int CwX { get; set; } = 1000;
    public int CwY { get; set; } = 500;

    public bool CwWheelEnabled { get; set; } = true;
    public int CwWheelDelta { get; set; } = 120;
    public int CwWheelRepeatPerTick { get; set; } = 2;

    public bool CcwMoveEnabled { get; set; } = true;
    public int CcwX { get; set; } = 200;
    public int CcwY { get; set; } = 900;

    public bool CcwWheelEnabled { get; set; } = true;
    public int CcwWheelDelta { get; set; } = -120;
    public int CcwWheelRepeatPerTick { get; set; } = 2;

    public int ThrottleMs { get; set; } = 6;

    /// <summary>
    /// Program acts on "left" and "right" and ignores any other value; parsed settings are
    /// normalized to "left", "right" or "none".
    /// </summary>
    public string PressClickType { get; set; } = "none";
    public bool PressMoveEnabled { get; set; } = false;

    // Coordonatele pentru mutarea cursorului la apăsare
    public int PressX { get; set; } = 0;
    public int PressY { get; set; } = 0;
}
