// Stand-in for UniVRM10.ExpressionKey (UniVRM): names a preset or custom expression; equal keys name the same expression.
using System;

namespace UniVRM10
{
    public readonly struct ExpressionKey : IEquatable<ExpressionKey>
    {
        public readonly ExpressionPreset Preset;
        public readonly string Name;

        public ExpressionKey(ExpressionPreset preset, string customName = null)
        {
            Preset = preset;
            Name = preset == ExpressionPreset.custom ? customName ?? "" : preset.ToString();
        }

        public static ExpressionKey CreateFromPreset(ExpressionPreset preset) { return new ExpressionKey(preset); }

        public bool Equals(ExpressionKey other)
        {
            return Preset == other.Preset && (Preset != ExpressionPreset.custom || string.Equals(Name, other.Name, StringComparison.Ordinal));
        }

        public override bool Equals(object obj) { return obj is ExpressionKey other && Equals(other); }
        public override int GetHashCode() { return Preset == ExpressionPreset.custom ? (Name ?? "").GetHashCode() : (int)Preset; }
        public override string ToString() { return Name; }
    }
}
