/*
 * Binds one list row to a series id and up to three callbacks, then shows the series name, an
 * optional status text and the Join, Open and Watch buttons. It lays the active buttons and the
 * status out leftward from the row's right edge and widens the name label into the space left
 * over. Bind stores the id, the callbacks and the canJoin and canOpen flags. The click handlers
 * and SetInteractable read those stored values later. The status label is created on demand the
 * first time non-empty status text arrives.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Shared row: series name, optional status + Join / Open / Watch.</summary>
public class SeriesListRow : MonoBehaviour
{
    public TMP_Text nameLabel;
    public TMP_Text statusLabel;
    public Button joinButton;
    public Button openButton;
    public Button watchButton;

    private string _seriesId;
    private Action<string> _onJoin;
    private Action<string> _onOpen;
    private Action<string> _onWatch;
    private bool _canJoin = true;
    private bool _canOpen;

    /// <summary>
    /// Bind can run again on a reused row. Join and Open are shown only when their callback is
    /// non-null, and Watch only when showWatch is true.
    /// </summary>
    public void Bind(string seriesId, string seriesName, Action<string> onJoin, bool canJoin, bool showWatch, Action<string> onWatch, Action<string> onOpen, bool canOpen, string statusText = "")
    {
        _seriesId = seriesId;
        _onJoin = onJoin;
        _onOpen = onOpen;
        _onWatch = onWatch;
        _canJoin = canJoin;
        _canOpen = canOpen;

        if (nameLabel != null)
        {
            nameLabel.text = seriesName;
        }

        if (joinButton != null)
        {
            // Clearing listeners before adding one keeps a rebound row from firing its handler
            // several times per click.
            joinButton.onClick.RemoveAllListeners();
            joinButton.onClick.AddListener(OnJoinClicked);
            joinButton.interactable = canJoin;
            joinButton.gameObject.SetActive(onJoin != null);
        }

        if (openButton != null)
        {
            openButton.onClick.RemoveAllListeners();
            openButton.onClick.AddListener(OnOpenClicked);
            openButton.gameObject.SetActive(onOpen != null);
            openButton.interactable = canOpen;
        }

        if (watchButton != null)
        {
            watchButton.onClick.RemoveAllListeners();
            watchButton.onClick.AddListener(OnWatchClicked);
            watchButton.gameObject.SetActive(showWatch);
        }

        // Status must be applied before layout, because the layout places the status label only
        // when it is active.
        ApplyStatusText(statusText);
        AlignActiveButtonsRight();
    }

    private void ApplyStatusText(string statusText)
    {
        bool hasStatus = !string.IsNullOrEmpty(statusText);
        // A label is created only when there is text to show, so empty text on a row without a
        // label changes nothing.
        if (hasStatus && statusLabel == null)
        {
            EnsureStatusLabel();
        }

        if (statusLabel != null)
        {
            statusLabel.text = hasStatus ? statusText : "";
            statusLabel.gameObject.SetActive(hasStatus);
        }
    }

    private void EnsureStatusLabel()
    {
        // A child named "Status" that has a TMP_Text is reused, so repeated binds do not stack
        // copies.
        Transform existing = transform.Find("Status");
        if (existing != null)
        {
            statusLabel = existing.GetComponent<TMP_Text>();
            if (statusLabel != null)
            {
                return;
            }
        }

        // Cloning the name label copies its font and layout. Without a name label, a bare
        // TextMeshProUGUI object is built. Either way the object is renamed "Status" so the lookup
        // above finds it next time.
        GameObject statusObject = nameLabel != null
            ? Instantiate(nameLabel.gameObject, transform)
            : new GameObject("Status", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        statusObject.name = "Status";
        statusObject.transform.SetParent(transform, false);

        statusLabel = statusObject.GetComponent<TMP_Text>();
        if (statusLabel != null)
        {
            statusLabel.alignment = TextAlignmentOptions.MidlineRight;
            statusLabel.fontSize = 18f;
            statusLabel.color = new Color(0.96f, 0.82f, 0.45f, 1f);
            statusLabel.textWrappingMode = TextWrappingModes.NoWrap;
            statusLabel.raycastTarget = false;
        }
    }

    private void AlignActiveButtonsRight()
    {
        // Offsets are measured leftward from the row's right edge, starting 25 units in. Open sits
        // rightmost, then Join, then Watch, each followed by a 12-unit gap.
        float rightX = -25f;
        rightX = PlaceRightIfActive(openButton, rightX, 12f);
        rightX = PlaceRightIfActive(joinButton, rightX, 12f);
        rightX = PlaceRightIfActive(watchButton, rightX, 12f);

        if (statusLabel != null && statusLabel.gameObject.activeSelf)
        {
            RectTransform statusRect = statusLabel.rectTransform;
            statusRect.anchorMin = new Vector2(1f, 0.5f);
            statusRect.anchorMax = new Vector2(1f, 0.5f);
            statusRect.pivot = new Vector2(1f, 0.5f);
            statusRect.anchoredPosition = new Vector2(rightX, 0f);
            statusRect.sizeDelta = new Vector2(175f, 36f);
            // The status label takes 175 units of width plus a 12-unit gap, which gives 187.
            rightX -= 187f;
        }

        if (nameLabel != null)
        {
            RectTransform rowRect = transform as RectTransform;
            RectTransform nameRect = nameLabel.rectTransform;
            // Falls back to 700 when the row has no RectTransform or its width is zero or less.
            float rowWidth = (rowRect != null && rowRect.rect.width > 0f) ? rowRect.rect.width : 700f;
            float nameX = nameRect.anchoredPosition.x;
            // Example: a 700-wide row, the name at x 20, and Open and Join each 88 wide give
            // rightX = -25 - 100 - 100 = -225, so available = 700 - 20 - 225 - 8 = 447. Only
            // widths above 140 are applied; otherwise the name keeps its size.
            float available = rowWidth - nameX + rightX - 8f;
            if (available > 140f)
            {
                nameRect.sizeDelta = new Vector2(available, nameRect.sizeDelta.y);
            }
        }
    }

    private static float PlaceRightIfActive(Button btn, float rightX, float gap)
    {
        if (btn == null || !btn.gameObject.activeSelf)
        {
            return rightX;
        }

        RectTransform rect = btn.GetComponent<RectTransform>();
        if (rect == null)
        {
            return rightX;
        }

        rect.anchorMin = new Vector2(1f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(rightX, rect.anchoredPosition.y);
        // A width of zero or less is treated as 88. The method returns the next right offset,
        // rightX - width - gap.
        float width = rect.sizeDelta.x > 0f ? rect.sizeDelta.x : 88f;
        return rightX - width - gap;
    }

    /// <summary>
    /// Passing false disables every button. Passing true re-enables Join and Open only where the
    /// flags from the last Bind allow it, while Watch has no flag.
    /// </summary>
    public void SetInteractable(bool on)
    {
        if (joinButton != null)
        {
            joinButton.interactable = on && _canJoin;
        }

        if (openButton != null)
        {
            openButton.interactable = on && _canOpen;
        }

        if (watchButton != null)
        {
            watchButton.interactable = on;
        }
    }

    /// <summary>
    /// The handler re-checks the bound flag, then passes the bound series id to the callback if one
    /// is set.
    /// </summary>
    private void OnJoinClicked()
    {
        if (!_canJoin)
        {
            return;
        }

        if (_onJoin != null)
        {
            _onJoin.Invoke(_seriesId);
        }
    }

    private void OnOpenClicked()
    {
        if (!_canOpen)
        {
            return;
        }

        if (_onOpen != null)
        {
            _onOpen.Invoke(_seriesId);
        }
    }

    private void OnWatchClicked()
    {
        if (_onWatch != null)
        {
            _onWatch.Invoke(_seriesId);
        }
    }
}
