/*
 * Keeps one named Jotunn minimap overlay that marks the guide target with a small diamond. Show
 * creates the overlay on demand for the current minimap, converts the world position to texture
 * pixels, and redraws only when that pixel changes. Hide only disables the overlay. Dispose
 * removes it, runs the first step of the manager's reflected overlay redraw, and destroys its
 * toggle and texture. Any exception in Show sets a flag that turns the marker off for the rest of
 * this object's life.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Ironbound.Features.QualityOfLife
{
    /// <summary>
    /// A temporary minimap pin owned by JVL's MapOverlay lifecycle. Missing API
    /// members or UI state disable the optional marker without affecting the
    /// chest guide.
    /// </summary>
    internal sealed class ChestSearchMapOverlay : IDisposable
    {
        private const string Name = "Ironbound Chest Search";
        /// <summary>
        /// Centre pixel of the drawn diamond; int.MinValue means nothing is drawn yet.
        /// </summary>
        private int x = int.MinValue;
        private int y;
        private MinimapManager.MapOverlay overlay;
        private Texture2D texture;
        private Minimap map;
        /// <summary>
        /// Set once by any failure in Show and never cleared.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Lets Show enable the overlay once per guide instead of on every frame.
        /// </summary>
        private bool guideActive;

        internal void Show(Vector3 position)
        {
            if (failed || !Minimap.instance)
            {
                return;
            }
            try
            {
                // Recreate the overlay whenever Valheim creates a fresh
                // minimap instead of retaining dead state.
                if (map != Minimap.instance)
                {
                    // Releases the overlay tied to the old minimap, leaving overlay null so the
                    // block below builds a new one.
                    Dispose();
                }
                int currentX;
                int currentY;
                if (overlay == null)
                {
                    var manager = MinimapManager.Instance;
                    // The overlay panel is built by Minimap.Start; run it
                    // first when it has not been built yet.
                    var panel = AccessTools.Field(typeof(MinimapManager), "OverlayPanel");
                    if (panel.GetValue(manager) == null)
                    {
                        AccessTools.Method(typeof(MinimapManager), "Minimap_Start").Invoke(manager, null);
                    }
                    // A pre-existing overlay with this name throws into the catch, which disables
                    // the marker.
                    if (manager.GetOverlayNames().Contains(Name))
                    {
                        throw new InvalidOperationException("Chest search overlay is already registered.");
                    }
                    map = Minimap.instance;
                    // Binds the overlay to this minimap so later calls can detect a replacement.
                    overlay = manager.GetMapOverlay(Name, removeIfNotFound: false);
                    texture = overlay.OverlayTex;
                    // A new Color32 array is all zeros, which clears the texture to transparent.
                    texture.SetPixels32(new Color32[texture.width * texture.height]);
                    x = int.MinValue;
                }
                // Converts the world position to pixel coordinates of the overlay texture, based
                // on its width.
                var coords = MinimapManager.Instance.WorldToOverlayCoords(position, texture.width);
                currentX = Mathf.RoundToInt(coords.x);
                currentY = Mathf.RoundToInt(coords.y);
                // Erases the old diamond, draws the new one, then uploads once; an unchanged pixel
                // costs no texture upload.
                if (x != currentX || y != currentY)
                {
                    Draw(x, y, Color.clear);
                    x = currentX;
                    y = currentY;
                    Draw(x, y, new Color(1f, 0.8f, 0.18f));
                    texture.Apply(false, false);
                }
                if (!guideActive)
                {
                    overlay.Enabled = true;
                    guideActive = true;
                }
            }
            catch (Exception exception)
            {
                // Cleanup sits inside its own try, so an error there is logged but never escapes
                // Show.
                failed = true;
                try
                {
                    Dispose();
                }
                catch (Exception disposeException)
                {
                    Debug.LogWarning("[Ironbound] Map cleanup failed: " + disposeException.Message);
                }
                Debug.LogWarning("[Ironbound] Chest-search map overlay disabled: " + exception.Message);
            }
        }

        /// <summary>
        /// Fills a diamond of Manhattan radius 3 (25 pixels), skipping pixels outside the texture
        /// so markers near the edge are clipped.
        /// </summary>
        private void Draw(int centerX, int centerY, Color color)
        {
            // First Show after the overlay exists redraws the cleared empty
            // texture. Sentinel values therefore mean "no old blot to clear".
            if (centerX == int.MinValue || !texture)
            {
                return;
            }
            for (var dy = -3; dy <= 3; dy++)
            {
                for (var dx = -3; dx <= 3; dx++)
                {
                    var px = centerX + dx;
                    var py = centerY + dy;
                    if (Math.Abs(dx) + Math.Abs(dy) <= 3 && px >= 0 && py >= 0 && px < texture.width && py < texture.height)
                    {
                        texture.SetPixel(px, py, color);
                    }
                }
            }
        }

        /// <summary>
        /// Touches the overlay only while it still belongs to the live minimap.
        /// </summary>
        internal void Hide()
        {
            guideActive = false;
            if (overlay != null && map && map == Minimap.instance)
            {
                overlay.Enabled = false;
            }
        }

        public void Dispose()
        {
            // Clearing the field first makes a second or nested Dispose return immediately.
            var disposing = overlay;
            if (disposing == null)
            {
                return;
            }
            overlay = null;
            try
            {
                // A failed redraw cannot be allowed to abort UI teardown.
                if (map && map == Minimap.instance && MinimapManager.Instance.GetOverlayNames().Contains(Name) && MinimapManager.Instance.GetMapOverlay(Name, false) == disposing)
                {
                    disposing.Enabled = false;
                    MinimapManager.Instance.RemoveMapOverlay(Name);
                    // Advances the manager's redraw coroutine by one step on the spot instead of
                    // scheduling it. Disposing the enumerator then runs any pending finally
                    // blocks.
                    var redraw = (IEnumerator)AccessTools.Method(typeof(MinimapManager), "DrawOverlay").Invoke(MinimapManager.Instance, null);
                    try
                    {
                        redraw.MoveNext();
                    }
                    finally
                    {
                        (redraw as IDisposable)?.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Ironbound] Could not redraw map after overlay removal: " + exception.Message);
            }
            finally
            {
                // Runs even when removal or redraw failed, so the overlay's toggle and texture
                // never outlive it.
                var toggle = AccessTools.Field(typeof(MinimapManager.MapOverlayBase), "Toggle")?.GetValue(disposing) as UnityEngine.UI.Toggle;
                if (toggle)
                {
                    toggle.onValueChanged.RemoveAllListeners();
                    toggle.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(toggle.gameObject);
                }
                if (texture)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                texture = null;
                map = null;
                // Resets the sentinel so the next overlay does not try to erase a diamond on its
                // fresh texture.
                x = int.MinValue;
                guideActive = false;
            }
        }
    }
}
