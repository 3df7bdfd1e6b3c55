// Stand-in for UniVRM10.ExpressionPreset (UniVRM): the VRM 1.0 preset facial expressions.
namespace UniVRM10
{
    public enum ExpressionPreset
    {
        custom, happy, angry, sad, relaxed, surprised, aa, ih, ou, ee, oh, blink, blinkLeft, blinkRight,
        lookUp, lookDown, lookLeft, lookRight, neutral
    }
}
