// Stand-in for the game's MirrorReflection component: one reflection texture per eye, made when
// missing, and a reflection "render" into the eye's texture each time a camera draws the mirror.
// Nothing is drawn; each render is recorded with the quality settings and MSAA that it ran under.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MirrorReflection : MonoBehaviour
{
    public struct Render
    {
        public Camera camera;
        public Camera.MonoOrStereoscopicEye eye;
        public ShadowQuality shadows;
        public int pixelLightCount;
        public float lodBias;
        public int antiAliasing;
    }

    // Every reflection render, in order, for the host to read.
    public readonly List<Render> renders = new List<Render>();

    private RenderTexture m_ReflectionTextureLeft;
    private RenderTexture m_ReflectionTextureRight;
    private Camera m_ReflectionCamera;

    // Unity calls this for each camera that draws the mirror, with Camera.current set to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject()
    {
        Camera cam = Camera.current;
        if (cam == null) return;
        CreateMirrorObjects();
        bool rightEye = cam.stereoActiveEye == Camera.MonoOrStereoscopicEye.Right;
        RenderMirror(m_ReflectionCamera, cam, rightEye ? m_ReflectionTextureRight : m_ReflectionTextureLeft);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateMirrorObjects()
    {
        if (m_ReflectionCamera == null) m_ReflectionCamera = new GameObject().AddComponent<Camera>();
        // The game makes its reflection textures with 8x MSAA.
        if (m_ReflectionTextureLeft == null) m_ReflectionTextureLeft = new RenderTexture(1024, 1024, 24) { antiAliasing = 8 };
        if (m_ReflectionTextureRight == null) m_ReflectionTextureRight = new RenderTexture(1024, 1024, 24) { antiAliasing = 8 };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RenderMirror(Camera reflectionCamera, Camera viewer, RenderTexture target)
    {
        renders.Add(new Render
        {
            camera = viewer,
            eye = viewer.stereoActiveEye,
            shadows = QualitySettings.shadows,
            pixelLightCount = QualitySettings.pixelLightCount,
            lodBias = QualitySettings.lodBias,
            antiAliasing = target.antiAliasing
        });
    }
}
