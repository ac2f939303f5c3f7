using UnityEngine;

namespace MelvoDex.Weapons;

// Smoothed gameplay-alpha for the throwable badge.
internal sealed class ThrowableWidgetFade
{
    internal const float FadeSeconds = 0.35f;

    // Below this the alpha is held invisible; above this it is held fully visible — so a
    // fade-out never strands a residual alpha and a fade-in always completes.
    private const float SnapEpsilon = 0.0001f;

    internal float Alpha { get; private set; }

    internal bool Visible => Alpha > 0f;

    // Fades in while hasReserve and out once it drains, over unscaledDt; gameplayVisible=false (menu/terminal/ship) hides immediately and holds 0.
    internal void Step(bool hasReserve, bool gameplayVisible, float unscaledDt)
    {
        if (!gameplayVisible)
        {
            Alpha = 0f;
            return;
        }

        // Example: dt 0.035 gives speed 0.1, so a full fade takes 0.35 s. A dt of zero or less
        // leaves alpha unmoved apart from the snap.
        float speed = unscaledDt > 0f ? unscaledDt / FadeSeconds : 0f;
        float next = hasReserve ? Alpha + speed : Alpha - speed;
        // The snap also clamps overshoot, so alpha stays within 0..1.
        if (next >= 1f - SnapEpsilon)
            next = 1f;
        else if (next <= SnapEpsilon)
            next = 0f;
        Alpha = next;
    }

    internal void Reset() => Alpha = 0f;
}
