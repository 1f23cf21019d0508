/*
 * Three choices, each a right-hand modifier key: Ctrl, Alt or Shift.
 */
namespace TormeTec.Core;

public enum TalkKey
{
    RightCtrl,
    RightAlt,
    RightShift,
}
