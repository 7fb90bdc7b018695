/*
 * Scrolls a strip of child images to the right without end. The layer slides to x 0 over
 * _segmentTime seconds, then the image tracked as last takes the previous sprite in the cycle and
 * becomes the first sibling. The layer is then shifted left by one image width so the view does
 * not jump. Awake records the sprites, Wrap rotates them, and each Wrap starts the next tween.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class cycles the children of the attached RectTransform. Each segment the 
/// children are moved to the right over a time assigned via the inspector. Once
/// a segment completes, the last image is moved to the front of the line to repeat 
/// the parade. 
/// </summary>
public class CloudLayer : MonoBehaviour
{
    [SerializeField]
    float _segmentTime = 115.0f;

    Image[] _segments;
    Sprite[] _sprites;
    int[] _spriteAssignments;
    int _lastChildIndex;

    RectTransform _rectTransform;
    bool _started;

    void Awake()
    {
        _rectTransform = transform as RectTransform;

        _segments = GetComponentsInChildren<Image>();
        _lastChildIndex = _segments.Length - 1;
        _sprites = new Sprite[_segments.Length - 1];
        _spriteAssignments = new int[_segments.Length];
        for (int index = 0; index < _sprites.Length; index++)
        {
            _spriteAssignments[index + 1] = index;
            _sprites[index] = _segments[index + 1].sprite;
        }
        // Image 0 repeats the last image's sprite. With four images, three sprites are read from
        // images 1 to 3 and the assignments become [2, 0, 1, 2].
        _spriteAssignments[0] = _spriteAssignments[_segments.Length - 1]; // Line up the first sprite correctly  
    }

    void Start()
    {
        _started = true;
        RunSegment();
    }

    void OnEnable()
    {
        if (_started)
        {
            RunSegment();
        }
    }

    void OnDisable()
    {
        LeanTween.cancel(this.gameObject);
    }

    private void RunSegment()
    {
        LeanTween.moveX(_rectTransform, 0.0f, _segmentTime).setOnComplete(Wrap);
    }

    private void Wrap()
    {
        // Steps the sprite index back by one with wrap. In that example the first Wrap gives image
        // 3 sprite 1, and an index of 0 wraps to sprite 2.
        int spriteIndex = _spriteAssignments[_lastChildIndex] - 1;
        spriteIndex = spriteIndex < 0 ? _sprites.Length - 1 : spriteIndex;
        _segments[_lastChildIndex].sprite = _sprites[spriteIndex];
        _spriteAssignments[_lastChildIndex] = spriteIndex;

        // Move to end of parade
        _segments[_lastChildIndex].transform.SetAsFirstSibling();
        Vector2 newPos = _rectTransform.anchoredPosition;
        newPos.x = -(_segments[0].transform as RectTransform).rect.width;
        _rectTransform.anchoredPosition = newPos;

        RunSegment();

        // The next image back becomes the last one, wrapping from 0 to the final index.
        _lastChildIndex--;
        _lastChildIndex = _lastChildIndex < 0 ? _segments.Length - 1 : _lastChildIndex;
    }
}
