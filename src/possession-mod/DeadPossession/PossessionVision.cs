using UnityEngine;

namespace DeadPossession;

/// <summary>
/// The possessed gnome's senses, on the main camera: the view is
/// pixelated by <see cref="pixelation"/> (0..1), through a smaller
/// point-filtered texture. At 0 the image passes through unchanged.
/// </summary>
public class PossessionVision : MonoBehaviour
{
    private const int MaxDownscale = 16;
    public float pixelation;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        float amount = Mathf.Clamp(pixelation, 0f, 1f);
        if (amount <= 0f)
        {
            Graphics.Blit(source, destination);
            return;
        }
        int downscale = 1 + (int)(amount * (MaxDownscale - 1));
        RenderTexture small = RenderTexture.GetTemporary(
            Mathf.Max(1, source.width / downscale), Mathf.Max(1, source.height / downscale));
        small.filterMode = FilterMode.Point;
        Graphics.Blit(source, small);
        Graphics.Blit(small, destination);
        RenderTexture.ReleaseTemporary(small);
    }
}
