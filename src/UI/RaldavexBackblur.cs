/*
 * Provides a blurred copy of the game view as a backdrop for menus. Tick attaches a capture
 * component to whichever camera is main. Draw, called while a menu paints, stamps the current
 * frame as wanted. The capture's OnRenderImage sees that stamp and publishes a small blurred
 * texture through the shared Blurred field, and Draw stretches that texture over the screen under
 * a tint. Once nothing has drawn for a few frames the capture stops working and clears the field.
 */
using UnityEngine;

namespace GalbeBex.UI
{
    public static class Backblur
    {
        internal static RenderTexture Blurred;
        /// <summary>
        /// Starts far in the past so Wanted is false until the first Draw.
        /// </summary>
        internal static int WantedFrame = -100;
        private static Camera _cam;

        /// <summary>
        /// A stamp at frame 100 keeps this true for frames 100 to 104, so a menu that skips a few
        /// repaints doesn't make the blur flicker off.
        /// </summary>
        internal static bool Wanted => Time.frameCount - WantedFrame < 5;

        public static void Draw(float tint = 0.6f)
        {
            // Only repaint events draw here, so the stamp and the textures are applied once per
            // GUI pass.
            if (Event.current.type != EventType.Repaint) return;
            WantedFrame = Time.frameCount;
            if (Blurred != null) GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Blurred, ScaleMode.StretchToFill, false);
            else Raldavex.Backdrop(1f);
            Raldavex.Fill(new Rect(0, 0, Raldavex.W2, Raldavex.H2), Raldavex.A(Raldavex.Scrim, tint));
        }

        internal static void Tick()
        {
            Camera c = Camera.main;
            // Acts only when the main camera changes, and then adds the capture to it only if the
            // camera doesn't already have one.
            if (c == null || c == _cam) return;
            _cam = c;
            if (c.GetComponent<BackblurCapture>() == null) c.gameObject.AddComponent<BackblurCapture>();
        }
    }

    public class BackblurCapture : MonoBehaviour
    {
        private RenderTexture _a, _b, _c, _out;

        private static RenderTexture Make(RenderTexture rt, int w, int h)
        {
            // Sizes are floored at 8 pixels, so very small screens still get valid textures.
            w = Mathf.Max(8, w); h = Mathf.Max(8, h);
            // A texture that already has the requested size is reused, so it is only reallocated
            // after a resize.
            if (rt != null && rt.width == w && rt.height == h) return rt;
            if (rt != null) rt.Release();
            RenderTexture n = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            n.Create();
            return n;
        }

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // The frame always passes through to the screen first, whether or not a blur is made.
            Graphics.Blit(src, dst);
            // Clears the shared texture only if it is this component's own, so another camera's
            // capture is left alone.
            if (!Backblur.Wanted) { if (Backblur.Blurred == _out) Backblur.Blurred = null; return; }

            int w = src.width, h = src.height;
            // Each bilinear blit halves or quarters the image and then scales it back up, which
            // blurs it. At 1920×1080 the chain runs 480×270, then 240×135, then 120×67, and ends
            // at 240×135.
            _a = Make(_a, w / 4, h / 4);
            _b = Make(_b, w / 8, h / 8);
            _c = Make(_c, w / 16, h / 16);
            _out = Make(_out, w / 8, h / 8);

            Graphics.Blit(src, _a);
            Graphics.Blit(_a, _b);
            Graphics.Blit(_b, _c);
            Graphics.Blit(_c, _out);
            Backblur.Blurred = _out;
        }

        private void OnDestroy()
        {
            if (Backblur.Blurred == _out) Backblur.Blurred = null;
            // Releases every texture this component made once the camera goes away.
            foreach (RenderTexture r in new[] { _a, _b, _c, _out }) if (r != null) r.Release();
        }
    }
}
