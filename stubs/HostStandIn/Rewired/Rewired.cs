// Stand-in for Rewired (the game's input library): not Rewired itself. Only the axis range is named.
namespace Rewired;

public enum AxisRange
{
    Full,
    Positive,
    Negative,
}
