/*
 * Tests the HUD lens correction: Adjust against hand-worked barrel and pincushion values, then the
 * row's vertices on a played level as the overlay's lens distortion is switched, made inert by
 * zero axis multipliers, or removed from its layer.
 */
using System.Text.RegularExpressions;
using MiteVik.HeldItemHud;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

public sealed class LensTests : World
{
    /// <summary>
    /// The indexer throws KeyNotFoundException once the layer's settings are cleared, so the last
    /// test keeps its own reference.
    /// </summary>
    static LensDistortion Lens => (LensDistortion)CameraOverlay.instance.GetComponent<PostProcessLayer>().settings[typeof(LensDistortion)];

    static Vector3[] Vertices => Host.Row.textInfo.meshInfo[0].vertices;

    [Fact]
    public void Adjust_gives_the_point_that_the_effect_draws_where_it_should_show()
    {
        // Intensity ±50: theta = 80° = 1.39626, sigma = 2 tan 40° = 1.67820; at (0.75, 0.5), r = (0.25, 0).
        // Barrel: f = tan(0.25 theta) / (0.25 sigma) = 0.86753, x = 0.75 + 0.25 (f - 1) = 0.71688.
        // Pincushion: f = atan(0.25 sigma) / (0.25 theta) = 1.13802, x = 0.78451.
        var barrel = new HudLensCorrection(new LensDistortion { enabled = { value = true }, intensity = { value = 50f } });
        var pincushion = new HudLensCorrection(new LensDistortion { enabled = { value = true }, intensity = { value = -50f } });
        Assert.Equal(0.71688f, barrel.Adjust(new(0.75f, 0.5f)).x, 5);
        Assert.Equal(0.78451f, pincushion.Adjust(new(0.75f, 0.5f)).x, 5);
        Assert.Equal(new(0.5f, 0.5f), barrel.Adjust(new(0.5f, 0.5f)));
        Assert.Equal(new(0.5f, 0.5f), pincushion.Adjust(new(0.5f, 0.5f)));
    }

    [Fact]
    public void The_row_vertices_move_against_the_distortion_only_while_it_is_on()
    {
        Play();
        Lens.enabled.value = false;
        EngineLoop.Step();
        var laidOut = Vertices;
        Lens.enabled.value = true;
        EngineLoop.Step();
        // The host's camera maps the row's units to clip space by 1/960 and 1/540.
        var uv = new Vector2(laidOut[0].x / 960f / 2f + 0.5f, laidOut[0].y / 540f / 2f + 0.5f);
        var shown = new HudLensCorrection(Lens).Adjust(uv);
        Assert.Equal((shown.x * 2f - 1f) * 960f, Vertices[0].x, 2);
        Assert.Equal((shown.y * 2f - 1f) * 540f, Vertices[0].y, 2);
        // Zero on both axes fails the effect's own rule for being on, so the row must keep its
        // laid-out vertices.
        Lens.intensityX.value = Lens.intensityY.value = 0f;
        EngineLoop.Step();
        Assert.Equal(laidOut, Vertices);
    }

    [Fact]
    public void A_layer_without_lens_settings_warns_once_and_leaves_the_row_as_laid_out()
    {
        Play();
        var layer = CameraOverlay.instance.GetComponent<PostProcessLayer>();
        var lens = Lens;
        layer.settings.Clear();
        EngineLoop.Step();
        EngineLoop.Step();
        var laidOut = Vertices;
        layer.settings[typeof(LensDistortion)] = lens;
        EngineLoop.Step();
        // Rebuild makes a new array each time it runs, so the same instance shows the row was not
        // rebuilt after the settings returned.
        Assert.Same(laidOut, Vertices);
        Assert.Single(Regex.Matches(log.ToString(), "HUD lens distortion settings are unavailable"));
    }
}
