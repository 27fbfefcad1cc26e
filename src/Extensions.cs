/*
 * Extension methods that change one part of a colour or a local position: each reads the struct,
 * changes one field and writes it back, because color and localPosition return copies that cannot
 * be edited in place.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Shorthands that App uses to set one part of a colour or a local position.</summary>
public static class Extensions
{
    public static void SetAlpha(this Graphic graphic, float alpha)
    {
        var color = graphic.color;
        color.a = alpha;
        graphic.color = color;
    }

    public static void SetAlpha(this SpriteRenderer renderer, float alpha)
    {
        var color = renderer.color;
        color.a = alpha;
        renderer.color = color;
    }

    public static void SetLocalX(this Transform transform, float x)
    {
        var p = transform.localPosition;
        transform.localPosition = new Vector3(x, p.y, p.z);
    }

    public static void SetLocalY(this Transform transform, float y)
    {
        var p = transform.localPosition;
        transform.localPosition = new Vector3(p.x, y, p.z);
    }
}
