/*
 * Each frame, gives the game's large map root a Canvas with overriding sort order, on its
 * enclosing root canvas's sorting layer. It adds a Canvas and GraphicRaycaster only when missing
 * and records the original sorting values. Dispose restores those values and destroys only the
 * components it added. Tick calls Dispose by itself when the map root instance changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

// Keeps the open large map sorted above the rest of the overlay, and hands back whatever it borrowed.
internal sealed class LargeMapLayer : System.IDisposable
{
    GameObject owner;
    Canvas canvas;
    GraphicRaycaster raycaster;
    /// <summary>
    /// These flags separate components this class added from ones that already existed, so Dispose
    /// removes only its own.
    /// </summary>
    bool ownsCanvas;
    bool ownsRaycaster;
    bool originalOverride;
    int originalOrder;
    int originalLayer;

    internal void Tick()
    {
        var largeRoot = Minimap.instance ? Minimap.instance.m_largeRoot : null;
        // A replaced or destroyed map root first gets its borrowed state restored, then tracking
        // moves to the new one.
        if (owner != largeRoot)
        {
            Dispose();
            owner = largeRoot;
        }
        // While the map is closed, the sorting changes stay in place and only the instance check
        // runs.
        if (!largeRoot || !largeRoot.activeInHierarchy) return;

        if (!canvas)
        {
            ownsCanvas = !largeRoot.TryGetComponent<Canvas>(out var existing);
            canvas = ownsCanvas ? largeRoot.AddComponent<Canvas>() : existing;
            // Saved before any change, so Dispose can put them back.
            originalOverride = canvas.overrideSorting;
            originalOrder = canvas.sortingOrder;
            originalLayer = canvas.sortingLayerID;

            ownsRaycaster = !largeRoot.TryGetComponent<GraphicRaycaster>(out var existingRaycaster);
            raycaster = ownsRaycaster ? largeRoot.AddComponent<GraphicRaycaster>() : existingRaycaster;
        }

        // Same sorting layer as the surrounding canvas, at the top of its order.
        var parentCanvas = largeRoot.transform.parent.GetComponentInParent<Canvas>();
        if (parentCanvas) canvas.sortingLayerID = parentCanvas.rootCanvas.sortingLayerID;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 32760;
    }

    public void Dispose()
    {
        if (raycaster && ownsRaycaster)
        {
            // The raycaster is disabled first because Destroy takes effect only at the end of the
            // frame.
            raycaster.enabled = false;
            Object.Destroy(raycaster);
        }
        if (canvas)
        {
            canvas.overrideSorting = originalOverride;
            canvas.sortingOrder = originalOrder;
            canvas.sortingLayerID = originalLayer;
            // The sorting values are reset first, then a canvas that this class added is removed.
            if (ownsCanvas) Object.Destroy(canvas);
        }
        owner = null;
        canvas = null;
        raycaster = null;
        ownsCanvas = ownsRaycaster = false;
    }
}
