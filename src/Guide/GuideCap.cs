namespace GojoSatoruMod.Guide;

// The keys a guide can name. MoveUp and MoveDown are the trace letters' names for forward and back.
internal enum GuideKey
{
    None,
    Primary,
    Secondary,
    Utility,
    Special,
    Jump,
    Look,
    MoveForward,
    MoveBack,
    MoveLeft,
    MoveRight,
    MoveUp,
    MoveDown,
    Side1,
    Side2,
    Stance,
    Rct,
    Domain
}

// One key cap in a card's strip ("hold [M1]", "[A]×2", "sealed"), and how it joins the cap before it.
internal sealed class GuideCap
{
    internal enum Press { Tap, Hold, Twice, Again, Dead, Words }

    internal enum Joint { Beside, Then, Or, Plus }

    internal readonly Press Kind;
    internal readonly GuideKey Key;
    internal readonly string Text;
    internal string Label;
    internal Joint Join;

    private GuideCap(Press kind, GuideKey key, string words)
    {
        Kind = kind;
        Key = key;
        Text = words;
    }

    internal static GuideCap Tap(GuideKey key) => new(Press.Tap, key, null);
    internal static GuideCap Hold(GuideKey key) => new(Press.Hold, key, null);
    internal static GuideCap Twice(GuideKey key) => new(Press.Twice, key, null);
    internal static GuideCap Again(GuideKey key) => new(Press.Again, key, null);
    // A key that does nothing for this character.
    internal static GuideCap Dead(GuideKey key) => new(Press.Dead, key, null);
    // What follows the presses, in words.
    internal static GuideCap Words(string words) => new(Press.Words, GuideKey.None, words);

    internal GuideCap Labelled(string label)
    {
        Label = label;
        return this;
    }

    // Read as the cap is written: `Tap(Secondary), Words("sealed").Then` — this cap comes after the last.
    internal GuideCap Then => Joined(Joint.Then);
    internal GuideCap Or => Joined(Joint.Or);
    internal GuideCap Plus => Joined(Joint.Plus);

    private GuideCap Joined(Joint join)
    {
        Join = join;
        return this;
    }
}
