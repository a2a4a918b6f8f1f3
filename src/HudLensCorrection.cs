using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace MiteVik.HeldItemHud;

/// <summary>
/// The HUD camera's lens distortion, captured so the text can be placed where the effect will show
/// it. The default value means no correction.
/// </summary>
internal readonly record struct HudLensCorrection
{
    readonly float intensity, intensityX, intensityY, centerX, centerY, scale;

    internal bool IsActive { get; }

    internal HudLensCorrection(LensDistortion settings)
    {
        // The effect's own rule for being on. Values are captured only then, so an inactive
        // correction equals default.
        if (!settings || !settings.enabled.value || Mathf.Approximately(settings.intensity.value, 0f)
            || (settings.intensityX.value <= 0f && settings.intensityY.value <= 0f)) return;

        IsActive = true;
        intensity = settings.intensity.value;
        intensityX = settings.intensityX.value;
        intensityY = settings.intensityY.value;
        centerX = settings.centerX.value;
        centerY = settings.centerY.value;
        scale = settings.scale.value;
    }

    internal bool SameAs(HudLensCorrection other) => this == other;

    /// <summary>
    /// Returns the image point that the effect draws at uv (0..1, origin bottom left), so a vertex
    /// placed there shows at uv. Example: intensity 50 draws (0.75, 0.5) from about (0.717, 0.5).
    /// </summary>
    internal Vector2 Adjust(Vector2 uv)
    {
        var amount = 1.6f * Math.Max(Math.Abs(intensity), 1f);
        var theta = MathF.PI / 180f * Math.Min(160f, amount);
        var sigma = 2f * MathF.Tan(theta / 2f);
        // A positive intensity bulges the image (barrel), a negative one pinches it (pincushion).
        var a = intensity >= 0f ? theta : 1f / theta;
        var px = (uv.x - 0.5f) / scale + 0.5f;
        var py = (uv.y - 0.5f) / scale + 0.5f;
        var rx = Math.Max(intensityX, 1e-4f) * (px - 0.5f - centerX);
        var ry = Math.Max(intensityY, 1e-4f) * (py - 0.5f - centerY);
        var ru = MathF.Sqrt(rx * rx + ry * ry);
        if (ru <= 0f) return new(px, py);

        var f = intensity > 0f ? MathF.Tan(ru * a) / (ru * sigma) : MathF.Atan(ru * sigma) * a / ru;
        return new(px + rx * (f - 1f), py + ry * (f - 1f));
    }
}
