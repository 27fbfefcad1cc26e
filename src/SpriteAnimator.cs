using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Frame-by-frame animation of an Image (the gacha explosion): while active it shows the next
/// sprite every frameSeconds and raises onEnd when it reaches the last one.
/// </summary>
public class SpriteAnimator : MonoBehaviour
{
    public Sprite[] sprites;
    public float frameSeconds = 0.1f;
    public UnityEvent onEnd = new UnityEvent();
    int frame;
    float timer;

    void Update()
    {
        if (frame >= sprites.Length - 1) { return; }
        timer += Time.deltaTime;
        if (timer < frameSeconds) { return; }
        timer = 0;
        ++frame;
        GetComponent<Image>().sprite = sprites[frame];
        if (frame == sprites.Length - 1)
        {
            onEnd.Invoke();
        }
    }

    public void Reset()
    {
        frame = 0;
        timer = 0;
        GetComponent<Image>().sprite = sprites[0];
    }
}
