/*
 * Draws the map-vote HUD on its own screen-space canvas: a status chip in the bottom-right corner
 * and a full-screen slot reel that spins to the winning map. Each frame Update advances
 * VoteSession, reacts to a change of context or session revision, reads keys, and then animates
 * the chip and the reel only while the canvas is shown. A new revision starts the reel when the
 * session is revealing a winner the reel was not yet built for. The reel fields _reelStart and
 * _reelFor are shared by the chip, the reveal animation and RevealedWinner. The chip stays hidden
 * until the spin and hold time has passed, and RevealedWinner holds the winner back until the spin
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MapVote;

/// <summary>HUD layer. Self-sufficient: builds its own Canvas, handles keybinds and drives MenuManager sounds.</summary>
internal sealed class VoteUi : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the instance that woke last.
    /// </summary>
    public static VoteUi? Instance { get; private set; }

    /// <summary>The winner, withheld while the reel is still spinning, so the local chest prop can echo the on-screen result.</summary>
    public string? RevealedWinner => VoteSession.Phase != Phase.Revealing || Time.unscaledTime - _reelStart >= SpinSeconds && _reelFor == VoteSession.Winner
        ? VoteSession.Winner
        : null;

    /// <summary>
    /// One label per reel cell, rebuilt by each StartReel; list index is the cell's place along the
    /// strip.
    /// </summary>
    private readonly List<TextMeshProUGUI> _cells = new();
    private Canvas _canvas = null!;
    private RectTransform _root = null!;

    // ── Persistent status chip (top-right) ─────────────────────────────────
    private RectTransform _chip = null!;
    private CanvasGroup _chipGroup = null!;
    private Image _chipBorder = null!;
    private TextMeshProUGUI _chipKey = null!;
    private TextMeshProUGUI _chipTitle = null!;
    private TextMeshProUGUI _chipSub = null!;
    /// <summary>
    /// Damped chip visibility from 0 to 1, driving both its alpha and its slide.
    /// </summary>
    private float _chipT;

    // ── Reel reveal (horizontal slot strip) ────────────────────────────────
    private RectTransform _reveal = null!;
    private RectTransform _window = null!;
    private RectTransform _reel = null!;
    private CanvasGroup _revealGroup = null!;
    private TextMeshProUGUI _revealTitle = null!;
    private Image _revealCenter = null!;
    private RectTransform _revealBody = null!;

    /// <summary>
    /// Winner the current reel was built for; null means no reel, and comparing it with
    /// VoteSession.Winner keeps a reel from restarting for the same winner.
    /// </summary>
    private string? _reelFor;
    /// <summary>
    /// A negative start marks "no reel", which the chip checks, and makes the reveal's elapsed time
    /// huge so it never counts as rolling.
    /// </summary>
    private float _reelStart = -999f;
    /// <summary>
    /// Cell index where the winner is placed; StartReel sets it to 30 of 34.
    /// </summary>
    private int _reelWinner;
    /// <summary>
    /// Nearest cell at the last tick sound, so each cell crossing plays one tick.
    /// </summary>
    private int _lastTickCell;
    /// <summary>
    /// Jumps to 1 on landing and damps to 0, briefly enlarging the winning cell and window and
    /// brightening the centre.
    /// </summary>
    private float _punch;
    private bool _landed;
    /// <summary>
    /// Last handled VoteSession.Revision; reset to -1 on a context change so the state is re-read.
    /// </summary>
    private int _seenRevision = -1;

    private VoteContext _context;
    private VoteContext _lastContext;
    /// <summary>
    /// Countdown between font lookups; it starts at 0, so the first frame tries at once.
    /// </summary>
    private float _fontRetry;
    /// <summary>Set on arriving in the truck with ShowVoteOnArrival on, until the prompt has opened.</summary>
    private bool _promptPending;

    /// <summary>
    /// Spacing between reel cells; the reel offset is measured in multiples of it.
    /// </summary>
    private const float CellWidth = 340f;
    /// <summary>
    /// Spin plus hold is 6.1 s, the time the reveal stays up and the chip stays hidden.
    /// </summary>
    private const float SpinSeconds = 3.3f;
    private const float HoldSeconds = 2.8f;
    private const float WindowWidth = 1080f;
    private const float WindowHeight = 150f;

    void Awake()
    {
        Instance = this;
        Build();
    }

    void Update()
    {
        // Ticked first so everything read below reflects this frame.
        VoteSession.Tick();
        // The canvas cannot show until the font resolves, so a lookup is retried once a second
        // until it does.
        if (!Ui.FontReady && (_fontRetry -= Time.unscaledDeltaTime) <= 0f)
        {
            Ui.TryResolveFont(_root);
            _fontRetry = 1f;
        }

        _context = VoteSession.Context;
        if (_context != _lastContext) OnContextChanged();
        if (VoteSession.Revision != _seenRevision) OnStateChanged();
        // OpenTruckPage refuses while another menu page is in front, so the prompt waits for a
        // frame that lets it open.
        if (_promptPending && NativeBoard.OpenTruckPage(prompt: true)) _promptPending = false;

        HandleInput();

        // The HUD stays up while the reveal is still fading out after the context ends, but never
        // before the font is ready or under a game menu page.
        bool show = (_context != VoteContext.None || _revealGroup.alpha > 0.01f) && Ui.FontReady && !GameMenuBlocking();
        _canvas.enabled = show;
        // Animations are skipped while hidden, so the damped values pause where they were.
        if (!show) return;

        AnimateChip();
        AnimateReveal();
    }

    /// <summary>A game menu page covers the HUD; in the lobby only the lobby page lets it show.</summary>
    private bool GameMenuBlocking()
    {
        var menu = MenuManager.instance ? MenuManager.instance.currentMenuPage : null;
        // In the lobby menu only the lobby page lets the HUD show; elsewhere any open page hides
        // it, through Unity's object-to-bool test.
        if (_context == VoteContext.LobbyMenu) return !menu || menu.menuPageIndex != MenuPageIndex.Lobby;
        return menu;
    }

    private void OnContextChanged()
    {
        _lastContext = _context;
        // Clearing the reel makes the reveal fade out instead of carrying over from the old
        // context.
        _reelFor = null;
        _reelStart = -999f;
        _seenRevision = -1;
        // Each arrival in the truck opens the vote by itself once, if the player wants it.
        _promptPending = _context == VoteContext.Truck && Plugin.ShowVoteOnArrival.Value;
        // Leaving the truck also closes the truck board page.
        if (_context != VoteContext.Truck) NativeBoard.CloseTruckPage();
    }

    private void OnStateChanged()
    {
        _seenRevision = VoteSession.Revision;
        // A reel starts once per winner; later revisions with the same winner leave it running.
        if (VoteSession.Phase == Phase.Revealing && VoteSession.Winner != null && _reelFor != VoteSession.Winner)
            StartReel(VoteSession.Winner, VoteSession.Odds());
    }

    // ── Input ──────────────────────────────────────────────────────────────

    private void HandleInput()
    {
        if (_context == VoteContext.None) return;
        // Keys are ignored while a text field or the chat is taking input.
        if (!SemiFunc.NoTextInputsActive() || ChatManager.instance && ChatManager.instance.chatActive) return;

        if (_context == VoteContext.Truck && Ui.KeyDown(Plugin.ToggleKey.Value)) NativeBoard.ToggleTruckPage();

        var board = NativeBoard.Active;
        if (!board) return;
        // Vote without opening the board: `R` casts slot 0, `1`-`9` pick an item.
        if (Ui.KeyDown(UnityEngine.InputSystem.Key.R)) board.QuickVote(0);
        // Digit1 + i walks the consecutive digit keys, so i = 0 picks slot 1 and i = 8 picks slot
        // 9.
        for (int i = 0; i < 9; i++)
        {
            if (Ui.KeyDown(UnityEngine.InputSystem.Key.Digit1 + i) || Ui.KeyDown(UnityEngine.InputSystem.Key.Numpad1 + i))
                board.QuickVote(i + 1);
        }
    }

    // ── Status chip ────────────────────────────────────────────────────────

    private void AnimateChip()
    {
        var phase = VoteSession.Phase;
        // Open with no vote cast yet; this makes the border pulse.
        bool idle = phase == Phase.Open && VoteSession.MyVote == null;
        // Only in the truck, and only with no reel or once spin and hold have passed.
        bool show = _context == VoteContext.Truck && (_reelStart < 0f || Time.unscaledTime - _reelStart > SpinSeconds + HoldSeconds);
        _chipT = Ui.Damp(_chipT, show ? 1f : 0f, 12f);
        _chipGroup.alpha = _chipT;
        // Slides 40 units right as it fades: x is -36 when fully shown and 4 when gone.
        _chip.anchoredPosition = new Vector2(-36f + (1f - _chipT) * 40f, 36f);
        // Text updates are skipped once the chip is effectively invisible.
        if (_chipT < 0.01f) return;

        _chipKey.text = KeyName();
        float left = VoteSession.SecondsLeft;
        // For example, 2 of 4 voted with 12.2 s left gives "2/4 VOTED  /  13S"; a negative
        // SecondsLeft drops the countdown.
        string tally = $"{VoteSession.Votes.Count}/{VoteSession.PlayerCount} VOTED" + (left >= 0f ? $"  /  {Mathf.CeilToInt(left)}S" : "");
        string dim = "<color=#" + Ui.HexOf(Ui.Muted) + ">";
        string amber = "<color=#" + Ui.HexOf(Ui.Amber) + ">";

        switch (phase)
        {
            case Phase.Open:
                // In Open, idle is false only when MyVote is set, so the non-null assertion holds
                // in that branch.
                _chipTitle.text = idle ? "VOTE FOR THE NEXT MAP" : "YOU PICKED " + amber + MapInfo.DisplayName(VoteSession.MyVote!) + "</color>";
                _chipSub.text = dim + tally + "</color>";
                break;
            case Phase.Revealing:
                _chipTitle.text = "ROLLING...";
                _chipSub.text = dim + "NEXT MAP INCOMING</color>";
                break;
            // Covers Closed and Locked.
            default:
                _chipTitle.text = VoteSession.Winner != null ? "NEXT MAP" : "MAP VOTE";
                _chipSub.text = VoteSession.Winner != null ? amber + MapInfo.DisplayName(VoteSession.Winner) + "</color>" : dim + "RANDOM MAP</color>";
                break;
        }

        // An idle border pulses between 0 and 0.9 alpha; otherwise it stays at 0.15.
        float pulse = idle ? 0.45f + 0.45f * Mathf.Sin(Time.unscaledTime * 3.2f) : 0.15f;
        _chipBorder.color = Ui.WithAlpha(Ui.Amber, pulse);
    }

    private string KeyName()
    {
        var key = Plugin.ToggleKey.Value;
        // Uses the current keyboard's layout name for the key, falling back to the enum name when
        // there is no keyboard or no name.
        var name = UnityEngine.InputSystem.Keyboard.current?[key]?.displayName;
        return (string.IsNullOrEmpty(name) ? key.ToString() : name).ToUpperInvariant();
    }

    // ── Reveal ─────────────────────────────────────────────────────────────

    private void StartReel(string winner, Dictionary<string, float> odds)
    {
        _reelFor = winner;
        _landed = false;
        _lastTickCell = 0;
        float remaining = VoteSession.SecondsLeft;
        // Back-dates the start so a reel begun late lines up with the session clock; with
        // RevealSeconds 5 and 3 s left it starts 2 s into the spin, and with no countdown it
        // starts now.
        _reelStart = Time.unscaledTime - (remaining >= 0f ? VoteSession.RevealSeconds - remaining : 0f);
        if (_context == VoteContext.Truck) NativeBoard.CloseTruckPage();

        var candidates = VoteSession.Candidates;
        // Filler cells draw from candidates with positive odds, or from every candidate if none
        // have any.
        var pool = candidates.Where(n => odds.TryGetValue(n, out var p) && p > 0f).ToList();
        if (pool.Count == 0) pool = candidates.ToList();

        // The winner sits four cells from the end, so cells still fill the window to its right
        // when the reel stops.
        const int cells = 34;
        _reelWinner = cells - 4;
        // Labels from any earlier reel are destroyed before the new strip is built.
        foreach (var c in _cells) Destroy(c.gameObject);
        _cells.Clear();

        string? previous = null;
        for (int i = 0; i < cells; i++)
        {
            // Each filler pick avoids the previous name, so neighbouring cells rarely repeat.
            string name = i == _reelWinner ? winner : PickWeighted(pool, odds, previous);
            previous = name;
            var label = Ui.Label("Cell", _reel, 48f, Ui.Text, TextAlignmentOptions.Center, FontStyles.Bold);
            Ui.Place(label.rectTransform, new Vector2(0.5f, 0.5f), default, new Vector2(CellWidth - 24f, 88f));
            label.text = MapInfo.DisplayName(name);
            label.enableAutoSizing = true;
            label.fontSizeMin = 24f;
            label.fontSizeMax = 48f;
            _cells.Add(label);
        }

        _revealTitle.text = "NEXT MAP";
        _revealTitle.color = Ui.Muted;
        Ui.Sound(m => m.MenuEffectPopUpOpen());
    }

    private static string PickWeighted(List<string> names, Dictionary<string, float> odds, string? avoid)
    {
        // Up to four weighted rolls; every name weighs at least 0.05, so zero-odds names still
        // appear now and then.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            float total = names.Sum(n => odds.TryGetValue(n, out var p) ? Mathf.Max(p, 0.05f) : 0.05f);
            float roll = UnityEngine.Random.value * total;
            foreach (var n in names)
            {
                roll -= odds.TryGetValue(n, out var p) ? Mathf.Max(p, 0.05f) : 0.05f;
                // A roll that lands on the avoided name passes to the next name; a one-name list
                // may return that name.
                if (roll <= 0f && (n != avoid || names.Count == 1)) return n;
            }
        }
        // After four failed rolls it picks uniformly, which may return the avoided name.
        return names[UnityEngine.Random.Range(0, names.Count)];
    }

    private void AnimateReveal()
    {
        float since = Time.unscaledTime - _reelStart;
        bool rolling = _reelFor != null && since < SpinSeconds + HoldSeconds;
        float target = rolling ? 1f : 0f;
        // Fades in fast, fades out fast when the context is gone, and fades out slowly otherwise.
        _revealGroup.alpha = Ui.Damp(_revealGroup.alpha, target, rolling ? 14f : _context == VoteContext.None ? 12f : 6f);

        bool onScreen = _revealGroup.alpha > 0.01f;
        if (_reveal.gameObject.activeSelf != onScreen) _reveal.gameObject.SetActive(onScreen);
        // Nothing is positioned until a reel has been built.
        if (!onScreen || _cells.Count == 0) return;

        // The body grows from 0.9 to full size as it fades in.
        _revealBody.localScale = Vector3.one * (0.9f + 0.1f * _revealGroup.alpha);

        float t = Mathf.Clamp01(since / SpinSeconds);
        // Quartic ease-out: fast at first, then creeping up to the winner.
        float eased = 1f - Mathf.Pow(1f - t, 4f);
        // At t = 1 the offset is 30 × 340 = 10200, centring the winner; at t = 0.5, eased is
        // 0.9375, the offset is 9562.5 and the nearest cell is 28.
        float offset = eased * _reelWinner * CellWidth;

        int cell = Mathf.RoundToInt(offset / CellWidth);
        // Ticks once per change of centred cell, rising in pitch from 0.85 to 1.2 over the spin.
        if (rolling && cell != _lastTickCell && !_landed)
        {
            _lastTickCell = cell;
            Ui.Tick(0.85f + 0.35f * t);
        }

        // Landing runs once per reel: title turns amber, punch fires and a confirm click plays.
        if (rolling && t >= 1f && !_landed)
        {
            _landed = true;
            _punch = 1f;
            _revealTitle.color = Ui.Amber;
            Ui.Click(MenuManager.MenuClickEffectType.Confirm, volume: 0.9f);
        }

        for (int i = 0; i < _cells.Count; i++)
        {
            var label = _cells[i];
            float pos = i * CellWidth - offset;
            // Cells farther than 2.6 widths (884 units) from the centre are deactivated.
            bool visible = Mathf.Abs(pos) < CellWidth * 2.6f;
            if (label.gameObject.activeSelf != visible) label.gameObject.SetActive(visible);
            if (!visible) continue;

            // mid runs from 0 at the centre to 1 at 1.7 widths, shrinking a cell to 0.8 scale and
            // lowering its alpha to 0.15.
            float mid = Mathf.Clamp01(Mathf.Abs(pos) / (CellWidth * 1.7f));
            label.rectTransform.anchoredPosition = new Vector2(pos, 0f);
            label.rectTransform.localScale = Vector3.one * (1f - 0.2f * mid + (i == _reelWinner ? _punch * 0.12f : 0f));
            var colour = _landed && i == _reelWinner ? Ui.Amber : Ui.Text;
            label.color = Ui.WithAlpha(colour, 1f - mid * 0.85f);
        }

        // Punch decays every frame after landing.
        _punch = Ui.Damp(_punch, 0f, 6f);
        _window.localScale = Vector3.one * (1f + _punch * 0.05f);
        _revealCenter.color = Ui.WithAlpha(Ui.Amber, _landed ? 0.16f + _punch * 0.3f : 0.07f);
    }

    // ── Layout ─────────────────────────────────────────────────────────────

    private void Build()
    {
        // Layer 5 is Unity's built-in UI layer.
        var go = new GameObject("MapVotePlusPlusCanvas") { layer = 5 };
        go.transform.SetParent(transform, false);
        _canvas = go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sort order draws this canvas over overlay canvases with lower orders.
        _canvas.sortingOrder = 900;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Match 1 scales by screen height only, against a 1080-unit reference.
        scaler.matchWidthOrHeight = 1f;
        _root = (RectTransform)go.transform;

        BuildChip();
        BuildReveal();
        // Hidden until Update decides to show it.
        _canvas.enabled = false;
    }

    private static Image Shadow(Transform parent, float spread)
    {
        var img = Ui.Image("Shadow", parent, Ui.WithAlpha(Color.black, 0.5f), Ui.Rounded);
        Ui.Fill(img.rectTransform, -spread, -spread * 0.6f, -spread, -spread * 1.4f);
        return img;
    }

    private void BuildChip()
    {
        // Anchored to the bottom-right corner, 36 units in from each edge.
        _chip = Ui.Place(Ui.Rect("Chip", _root), new Vector2(1f, 0f), new Vector2(-36f, 36f), new Vector2(420f, 70f));
        _chipGroup = _chip.gameObject.AddComponent<CanvasGroup>();
        _chipGroup.alpha = 0f;
        Shadow(_chip, 12f);
        _chipBorder = Ui.Image("Border", _chip, Ui.WithAlpha(Ui.Amber, 0.3f), Ui.Rounded);
        // The border is 2 units larger than the background drawn over it, leaving a thin amber
        // rim.
        Ui.Fill(_chipBorder.rectTransform, -2f, -2f, -2f, -2f);
        Ui.Fill(Ui.Image("Bg", _chip, Ui.Panel, Ui.Rounded).rectTransform, 0f, 0f, 0f, 0f);

        // Keycap
        var cap = Ui.Image("Key", _chip, Ui.Amber, Ui.RoundedSmall);
        Ui.Place(cap.rectTransform, new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(46f, 46f));
        _chipKey = Ui.Label("KeyText", cap.rectTransform, 22f, Ui.Ink, TextAlignmentOptions.Center, FontStyles.Bold);
        Ui.Fill(_chipKey.rectTransform, 3f, 3f, 3f, 3f);
        _chipKey.enableAutoSizing = true;
        _chipKey.fontSizeMin = 10f;
        _chipKey.fontSizeMax = 22f;

        _chipTitle = Ui.Label("Title", _chip, 19f, Ui.Text, TextAlignmentOptions.BottomLeft, FontStyles.Bold);
        // Title and subtitle start at x = 72, to the right of the 46-unit keycap.
        Ui.Place(_chipTitle.rectTransform, new Vector2(0f, 1f), new Vector2(72f, -10f), new Vector2(330f, 28f));
        _chipTitle.characterSpacing = 2f;
        _chipSub = Ui.Label("Sub", _chip, 15f, Ui.Muted, TextAlignmentOptions.TopLeft, FontStyles.Bold);
        Ui.Place(_chipSub.rectTransform, new Vector2(0f, 1f), new Vector2(72f, -39f), new Vector2(330f, 20f));
        _chipSub.characterSpacing = 2f;
    }

    private void BuildReveal()
    {
        _reveal = Ui.Fill(Ui.Rect("Reveal", _root), 0f, 0f, 0f, 0f);
        _revealGroup = _reveal.gameObject.AddComponent<CanvasGroup>();
        _revealGroup.alpha = 0f;

        Ui.Fill(Ui.Image("Dim", _reveal, Ui.WithAlpha(Color.black, 0.72f), null).rectTransform, 0f, 0f, 0f, 0f);

        _revealBody = Ui.Place(Ui.Rect("Body", _reveal), new Vector2(0.5f, 0.5f), default, new Vector2(WindowWidth, WindowHeight));
        _revealTitle = Ui.Label("Title", _revealBody, 30f, Ui.Muted, TextAlignmentOptions.Center, FontStyles.Bold);
        // The title sits above the reel window.
        Ui.Place(_revealTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, 68f), new Vector2(WindowWidth, 36f));
        _revealTitle.characterSpacing = 12f;

        _window = Ui.Fill(Ui.Rect("Window", _revealBody), 0f, 0f, 0f, 0f);
        Shadow(_window, 24f);
        Ui.Fill(Ui.Image("Frame", _window, Ui.WithAlpha(Ui.Amber, 0.9f), Ui.Rounded).rectTransform, -2f, -2f, -2f, -2f);
        Ui.Fill(Ui.Image("Bg", _window, Ui.Panel, Ui.Rounded).rectTransform, 0f, 0f, 0f, 0f);

        // The centre highlight marks the slot where the winner lands.
        _revealCenter = Ui.Image("Centre", _window, Ui.WithAlpha(Ui.Amber, 0.07f), Ui.RoundedSmall);
        Ui.Place(_revealCenter.rectTransform, new Vector2(0.5f, 0.5f), default, new Vector2(CellWidth - 10f, WindowHeight - 22f));

        // The mask clips the reel to the window, inset 8 units.
        var mask = Ui.Fill(Ui.Rect("Mask", _window), 8f, 8f, 8f, 8f);
        mask.gameObject.AddComponent<RectMask2D>();
        // A zero-size reel at the centre makes each cell's x position its distance from the
        // centre.
        _reel = Ui.Place(Ui.Rect("Reel", mask), new Vector2(0.5f, 0.5f), default, default);

        var fadeL = Ui.Image("FadeL", _window, Ui.Panel, Ui.FadeRight).rectTransform;
        Ui.Place(fadeL, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(220f, WindowHeight - 16f));
        // A negative x scale mirrors the same fade sprite for the left edge.
        fadeL.localScale = new Vector3(-1f, 1f, 1f);
        fadeL.pivot = new Vector2(1f, 0.5f);
        var fadeR = Ui.Image("FadeR", _window, Ui.Panel, Ui.FadeRight).rectTransform;
        Ui.Place(fadeR, new Vector2(1f, 0.5f), new Vector2(-8f, 0f), new Vector2(220f, WindowHeight - 16f));

        // Two diamonds, one at the top edge and one at the bottom, point at the centre slot.
        foreach (var (anchor, off) in new[] { (new Vector2(0.5f, 1f), 8f), (new Vector2(0.5f, 0f), -8f) })
        {
            var mark = Ui.Image("Marker", _window, Ui.Amber, Ui.RoundedSmall).rectTransform;
            mark.anchorMin = mark.anchorMax = anchor;
            mark.pivot = new Vector2(0.5f, 0.5f);
            mark.anchoredPosition = new Vector2(0f, off);
            mark.sizeDelta = new Vector2(18f, 18f);
            mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
        }

        // Kept inactive until AnimateReveal finds it visible.
        _reveal.gameObject.SetActive(false);
    }
}
