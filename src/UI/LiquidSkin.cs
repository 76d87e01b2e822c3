/*
 * Holds the fill sprite, flow texture and tunable numbers for a liquid fill effect; the
 * constructor switches the fill sprite's texture to repeat wrapping, which affects every sprite
 * sharing that texture.
 */
using UnityEngine;

namespace Ironbound.UI
{
    /// <summary>How another widget performs the exact liquid pass used by XP.</summary>
    internal sealed class LiquidSkin
    {
        internal readonly Sprite Fill;
        internal readonly Texture2D Flow;
        /// <summary>
        /// Null until a caller assigns it; maps two floats to an intensity and a lift.
        /// </summary>
        internal System.Func<float, float, (float Intensity, float Lift)> Mood;
        internal float FlowAlpha = 0.70f, Drift = 0.05f, Heave = 0.06f, HeaveSpeed = 0.70f, Shine = 0.10f, Scale = 150f;
        internal Color Lag = new(0f, 0f, 0f, 0.6f);

        internal LiquidSkin(Sprite fill, Texture2D flow)
        {
            fill.texture.wrapMode = TextureWrapMode.Repeat;
            Fill = fill;
            Flow = flow;
        }
    }
}
