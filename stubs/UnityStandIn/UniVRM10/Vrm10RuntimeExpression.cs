// Stand-in for UniVRM10.Vrm10RuntimeExpression (UniVRM): expression weights set on a model, kept (inert: no face moves).
using System.Collections.Generic;

namespace UniVRM10
{
    public sealed class Vrm10RuntimeExpression
    {
        private readonly Dictionary<ExpressionKey, float> weights = new Dictionary<ExpressionKey, float>();

        internal Vrm10RuntimeExpression() { }

        public void SetWeight(ExpressionKey expressionKey, float weight) { weights[expressionKey] = weight; }

        /// <summary>The weight last set for that expression, 0 when none was set.</summary>
        public float GetWeight(ExpressionKey expressionKey)
        {
            return weights.TryGetValue(expressionKey, out float w) ? w : 0f;
        }
    }
}
