using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using TMP = TMPro.TextMeshProUGUI;
using UnityEngine;
using UnityEngine.UI;

namespace MapVote;

/// The voting board. In the lobby it is a block on the menu page that scrolls its own
/// rows once they outnumber the window; in the truck it is a popup page whose rows sit
/// in the popup's scroll view.
internal sealed class NativeBoard : MonoBehaviour
{
    const float LobbyLeft = 380f, LobbyTop = 310f, LobbyBottom = 23f, LobbyWidth = 310f, LobbyHeader = 62f, Pad = 10f;
    const float MaxPitch = 24f, MaxNameSize = 18f;
    const float ScrollBarWidth = 3f;
    const int LobbyRows = 10;
    const string HostHint = "SHIFT-CLICK TO PICK FOR EVERYONE";

    static REPOPopupPage _truckPage;
    static bool _truckPrompt;

    MenuPage _page;
    bool _lobby, _prompt;
    RectTransform _lobbyBody, _lobbyPanel, _scrollTrack, _scrollHandle;
    int _first, _shown, _lastHovered = -1;   // the top row showing; rows on screen
    float _pitch;                 // designed leading between rows
    string _followedWinner;
    REPOPopupPage _popup;
    readonly List<Row> _rows = new();
    float _rowWidth;
    Color _normal = Color.gray;
    TMP_FontAsset _font;
    TMP _status, _hint, _hostHint;
    REPOScrollViewElement _hintElement;
    /// <summary>
    /// Starts at -1 so the first Refresh takes the full sync path for any revision other than -1.
    /// </summary>
    int _seenRevision = -1;

    public static NativeBoard Active
    {
        get
        {
            // The board whose page is current, or null when no menu page is open.
            var current = MenuManager.instance ? MenuManager.instance.currentMenuPage : null;
            return current ? Live.FirstOrDefault(b => b._page == current) : null;
        }
    }
    static readonly List<NativeBoard> Live = new();
    void Awake() => Live.Add(this);
    void OnDestroy() => Live.Remove(this);

    // -- The lobby page: a native button leading to the votes -----------

    /// The lobby's block: a dark panel with a title, hint and status above the rows.
    public static void BuildLobby(Transform page)
    {
        var root = Ui.Rect("MapVotePlusPlus", page);
        root.pivot = new Vector2(0, 1);
        root.localPosition = new Vector2(LobbyLeft, LobbyTop);
        root.sizeDelta = new Vector2(LobbyWidth, LobbyTop - LobbyBottom);

        // The body is hidden whenever the vote is off in the lobby menu.
        var body = Ui.Rect("Body", root);
        body.pivot = new Vector2(0, 1);
        body.localPosition = Vector2.zero;
        body.sizeDelta = root.sizeDelta;

        var panel = Ui.Image("Panel", body, Ui.WithAlpha(Color.black, 0.62f));
        panel.rectTransform.pivot = new Vector2(0, 1);
        panel.rectTransform.localPosition = Vector2.zero;

        var lobby = root.gameObject.AddComponent<NativeBoard>();
        lobby._page = page.GetComponent<MenuPage>();
        lobby._lobby = true;
        lobby._lobbyBody = body;
        lobby._lobbyPanel = panel.rectTransform;
        lobby._rowWidth = LobbyWidth - Pad * 2;
        lobby._font = MenuFont(page);
        float w = lobby._rowWidth;
        lobby.Label("Title", body, 24, Ui.Amber, new Vector2(Pad, -38), new Vector2(w, 28), TextAlignmentOptions.MidlineLeft).text = "MAP VOTE";
        lobby._hint = lobby.Label("Hint", body, 11, Ui.Muted, new Vector2(Pad, -35), new Vector2(w, 16), TextAlignmentOptions.MidlineRight);
        lobby._status = lobby.Label("Status", body, 11, Ui.Muted, new Vector2(Pad, -56), new Vector2(w, 16));
        lobby._hostHint = lobby.Label("HostHint", body, 11, Ui.Muted, new Vector2(Pad, -56), new Vector2(w, 16), TextAlignmentOptions.MidlineRight);
        var line = Ui.Image("Line", body, Ui.WithAlpha(Ui.Amber, 0.8f));
        line.rectTransform.pivot = Vector2.zero;
        line.rectTransform.localPosition = new Vector2(Pad, -59);
        line.rectTransform.sizeDelta = new Vector2(w, 1.5f);

        // The lobby block's own scroll bar, shown only when the rows outnumber the window.
        var bar = Ui.Image("ScrollBar", body, Ui.WithAlpha(Ui.Muted, 0.25f));
        bar.rectTransform.pivot = new Vector2(0, 1);
        bar.rectTransform.localPosition = new Vector2(LobbyWidth - 6.5f, -LobbyHeader);
        var thumb = Ui.Image("Handle", bar.rectTransform, Ui.WithAlpha(Ui.Amber, 0.8f));
        thumb.rectTransform.pivot = new Vector2(0, 1);
        bar.gameObject.SetActive(false);
        lobby._scrollTrack = bar.rectTransform;
        lobby._scrollHandle = thumb.rectTransform;

        lobby.Refresh();
        // Update keeps the body's visibility in step with the setting after this.
        body.gameObject.SetActive(Plugin.VoteInLobbyMenu.Value);
    }

    // -- The truck's page, with its own scroller -------------------------

    public static bool TruckPageOpen => IsOpen(_truckPage);
    /// <summary>
    /// The prompt flag alone may outlive its page, so it counts only while that page is open.
    /// </summary>
    public static bool PromptOpen => _truckPrompt && TruckPageOpen;
    static readonly Vector2 SkipPosition = new(370, 18); // the prompt's one control, centred

    public static void ToggleTruckPage()
    {
        if (TruckPageOpen) { CloseTruckPage(); return; }
        OpenTruckPage(prompt: false);
    }

    /// Opens the votes as a popup page; refuses while another menu page is open.
    public static bool OpenTruckPage(bool prompt)
    {
        // Any other open menu page blocks the popup, as does one of its own already open.
        if (TruckPageOpen || !MenuManager.instance || MenuManager.instance.currentMenuPage)
            return false;

        var popup = MenuAPI.CreateREPOPopupPage("MAP VOTE", REPOPopupPage.PresetSide.Right, false, true);
        var board = popup.gameObject.AddComponent<NativeBoard>();
        board._page = popup.menuPage;
        board._popup = popup;
        board._prompt = prompt;
        board._rowWidth = popup.maskRectTransform.sizeDelta.x - Pad;
        board._font = MenuFont(popup.transform);
        popup.AddElementToScrollView(scroller =>
        {
            board._hint = board.Label("Hint", scroller, 12f, Ui.Muted,
                Vector2.zero, new Vector2(board._rowWidth, MaxNameSize), TextAlignmentOptions.MidlineLeft);
            return board._hint.rectTransform;
        });
        // Held so an empty hint can drop out of the scroll view's layout.
        board._hintElement = board._hint.GetComponent<REPOScrollViewElement>();
        popup.AddElementToScrollView(scroller =>
        {
            board._status = board.Label("Status", scroller, 12f, Ui.Muted,
                Vector2.zero, new Vector2(board._rowWidth, 20), TextAlignmentOptions.MidlineLeft);
            board._hostHint = board.Label("HostHint", board._status.rectTransform, 12f, Ui.Muted,
                Vector2.zero, new Vector2(board._rowWidth, 20), TextAlignmentOptions.MidlineRight);
            return board._status.rectTransform;
        }, 0f, 4f);
        // Rows join the scroll view after the hint and status, so they list below them.
        board.SyncRows();
        if (prompt)
            popup.AddElement(parent => MenuAPI.CreateREPOButton("SKIP", CloseTruckPage, parent, SkipPosition));

        popup.OpenPage(false);
        board.Refresh();
        _truckPage = popup;
        _truckPrompt = prompt;
        return true;
    }

    public static void CloseTruckPage()
    {
        // The statics are cleared even when the page was already closed elsewhere, so the next
        // open starts clean.
        if (TruckPageOpen) _truckPage.ClosePage(true);
        _truckPage = null;
        _truckPrompt = false;
    }

    static bool IsOpen(REPOPopupPage page)
    {
        if (!page) return false;
        var state = page.menuPage.currentPageState;
        // Opening and open pages count as open; a closing page does not, so it can be replaced.
        return state != MenuPage.PageState.Closing && state != MenuPage.PageState.Closed;
    }

    // -- Rows ---------------------------------------------------------

    // No level is named VoteLogic.RandomChoice, so the sentinel never meets one.
    static List<(string choice, Level level)> Options() =>
        VoteSession.Candidates
            .Select(name => VoteSession.Pool.FirstOrDefault(l => l.name == name))
            .Where(l => l)
            .Select(l => (l.name, l))
            .Prepend((VoteLogic.RandomChoice, (Level)null))
            .ToList();

    /// Catches everything that changes which names the list holds: the roll, the
    /// roster's arrival at the lobby, a map pass the host has just enabled.
    /// Only an addition or removal rebuilds; a re-ordered list changes no names and
    /// is left alone, so the rows you are pointing at never move under you.
    void SyncRows()
    {
        var options = Options();
        // Same names in the same order keep the existing rows along with their scroll and hover
        // state.
        if (options.Select(o => o.choice).SequenceEqual(_rows.Select(r => r.Choice))) return;

        foreach (var row in _rows)
        {
            // Destroy only takes effect at the end of the frame, so the row is hidden and
            // unparented first; otherwise it would still be drawn and found among the parent's
            // children this frame.
            row.Rect.gameObject.SetActive(false);
            row.Rect.SetParent(null, false);
            Destroy(row.Rect.gameObject);
        }
        _rows.Clear();

        if (_lobby)
        {
            _shown = Mathf.Min(options.Count, LobbyRows);
            // With at most ten rows, 215 / 10 = 21.5 per row; five rows would give 43, capped to
            // 24. Options always holds the random row, so _shown is at least 1 and this never
            // divides by zero.
            _pitch = Mathf.Min(MaxPitch, 215f / _shown);
            // At ten rows the panel is 62 + 215 + 10 = 287, exactly the root's height of 310 - 23,
            // so a full window never overflows the block.
            _lobbyPanel.sizeDelta = new Vector2(LobbyWidth, LobbyHeader + _shown * _pitch + Pad);

            foreach (var (choice, level) in options)
                BuildRow(_lobbyBody, choice, level, Vector2.zero, _rowWidth, _pitch);
            // Old indices point at destroyed rows, so the window and hover tracking start over
            // from the top.
            _first = 0;
            _lastHovered = -1;
            _followedWinner = null; // point at the winner when it next appears or changes
            PlaceRows();
        }
        else
        {
            foreach (var (choice, level) in options)
                _popup.AddElementToScrollView(
                    scroller => BuildRow(scroller, choice, level, Vector2.zero, _rowWidth, MaxPitch),
                    0f, 0f);
            // Rows added after the page was built need the scroll view to lay them out again.
            _popup.scrollView.UpdateElements();
        }
    }

    RectTransform BuildRow(Transform parent, string choice, Level level, Vector2 position,
        float width, float pitch)
    {
        var row = Ui.Rect(choice, parent);
        row.pivot = Vector2.zero;
        row.localPosition = position;
        row.sizeDelta = new Vector2(width, pitch);

        // A tab in the map's own colour, amber for the random row.
        var info = level ? MapInfo.Get(level) : null;
        var tab = Ui.Image("Tab", row, info?.Color ?? Ui.Amber);
        tab.rectTransform.pivot = Vector2.zero;
        tab.rectTransform.localPosition = new Vector2(0, pitch * 0.2f);
        tab.rectTransform.sizeDelta = new Vector2(3, pitch * 0.6f);

        float side = pitch - 4, thumbWidth = side * 1.8f;
        Thumbnail(row, info, new Vector2(6, 2), new Vector2(thumbWidth, side));

        float nameSize = Mathf.Min(MaxNameSize, pitch * 0.75f);
        float nameX = thumbWidth + 12;   // the click target reaches to the tally now,
        float nameWidth = width * 0.6f;  // so the name half stops where it ends
        var button = MenuAPI.CreateREPOButton(choice, () => Pick(choice), row);
        var nameLabel = button.labelTMP;
        nameLabel.fontSize = nameSize;
        // In the lobby at pitch 24: thumb 36, name starts at 48, and the name half ends at 174,
        // leaving 122 for the label.
        nameLabel.text = Fit(nameLabel, MapInfo.DisplayName(choice), nameWidth - nameX - 4);
        // Centred vertically in the row.
        button.rectTransform.localPosition = new Vector2(
            nameX, Mathf.Max(0, (pitch - nameLabel.GetPreferredValues("Ag").y) / 2));
        // Every row's button shares this colour; the last built row sets it and dimmed rows derive
        // from it.
        _normal = button.menuButton.colorNormal;

        // Voters, count and odds columns, laid out back from the row's end.
        float oddsCell = nameSize * 0.7f, oddsWidth = oddsCell * 2.2f;
        float countWidth = nameSize * 1.2f;
        // At name size 18 on a 290 row: odds 27.7, count 21.6, so the count starts at 237.7 and
        // voters get 59.7 after the name half.
        float voteCell = width - oddsWidth - 3 - countWidth;
        var voters = Label("Voters", row, nameSize * 0.62f, Ui.Muted,
            new Vector2(nameWidth, 0), new Vector2(voteCell - 4 - nameWidth, pitch),
            TextAlignmentOptions.MidlineRight);
        var count = Label("Count", row, nameSize, Ui.Text,
            new Vector2(voteCell, 0), new Vector2(countWidth, pitch), TextAlignmentOptions.MidlineRight);
        var odds = Label("Odds", row, oddsCell, Ui.Muted,
            new Vector2(width - oddsWidth, 0), new Vector2(oddsWidth, pitch),
            TextAlignmentOptions.MidlineRight);

        _rows.Add(new Row
        {
            Choice = choice, Rect = row, Button = button,
            Voters = voters, Count = count, Odds = odds,
        });
        return row;
    }

    /// The map's art where it has any, else a block in its colour with its initial,
    /// else a placeholder.
    void Thumbnail(RectTransform row, MapInfo info, Vector2 position, Vector2 size)
    {
        var thumb = Ui.Rect("Thumb", row);
        thumb.pivot = Vector2.zero;
        thumb.localPosition = position;
        thumb.sizeDelta = size;
        var raw = thumb.gameObject.AddComponent<RawImage>();
        raw.raycastTarget = false;

        if (info?.Art)
        {
            raw.texture = info.Art;
            raw.uvRect = MapInfo.Crop(info.ArtUv, info.Art, size.x / size.y);
            return;
        }

        raw.color = info != null ? Color.Lerp(Ui.Ink, info.Color, 0.55f) : Ui.WithAlpha(Ui.Amber, 0.22f);
        var mark = Ui.Label("Mark", thumb, size.y * 0.8f,
            info != null ? Ui.WithAlpha(Ui.Ink, 0.75f) : Ui.Amber,
            TextAlignmentOptions.Center, FontStyles.Normal, _font);
        Ui.Fill(mark.rectTransform, 0, 0, 0, 0);
        // The random row and a map with an empty name both get "?".
        mark.text = info == null ? "?" : info.Name.Length > 0 ? info.Name[..1] : "?";
    }

    void Pick(string choice)
    {
        if (VoteSession.Phase != Phase.Open) return;
        if (VoteSession.IsHost && Ui.ShiftHeld)
            VoteSession.PickForEveryone(choice);
        else
        {
            VoteSession.Cast(choice);
            // Closes the prompt only when the vote registered, so a refused cast leaves it open.
            if (_prompt && VoteSession.MyVote != null) CloseTruckPage();
        }
    }

    /// Votes for a row by its index, on screen or not, bringing it into view in the
    /// lobby; a refused vote plays the dud sound instead.
    public void QuickVote(int index)
    {
        // An index past the end is ignored with no sound.
        if (index >= _rows.Count) return;
        // Unlike a click, a quick vote is also refused while HostCheck.Support is not its default
        // value.
        if (VoteSession.Phase != Phase.Open || HostCheck.Support != default)
        {
            Ui.Click(MenuManager.MenuClickEffectType.Dud, -1, -1);
            return;
        }
        Pick(_rows[index].Choice);
        if (_lobby) ShowRow(index);
        Ui.Click(MenuManager.MenuClickEffectType.Confirm, -1, -1);
    }

    // --- The lobby block's own scroller -------------------------------
    // Rows past the cap scroll here; the truck page keeps its popup's scroller.

    void PlaceRows()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            bool shown = i >= _first && i < _first + _shown;
            var rect = _rows[i].Rect;
            if (rect.gameObject.activeSelf != shown) rect.gameObject.SetActive(shown);
            if (shown)
                rect.localPosition = new Vector2(Pad, -LobbyHeader - (i - _first + 1) * _pitch);
        }

        bool scrolling = _rows.Count > _shown;
        _scrollTrack.gameObject.SetActive(scrolling);
        if (!scrolling) return;
        float length = _shown * _pitch;
        _scrollTrack.sizeDelta = new Vector2(ScrollBarWidth, length);
        _scrollHandle.sizeDelta = new Vector2(ScrollBarWidth, length * _shown / _rows.Count);
        // The handle's offset and length share one scale: 15 rows, 10 shown at 21.5 give a 215
        // track and a 143.3 handle; at _first = 5 it sits at -71.7 and ends at -215.
        _scrollHandle.localPosition = new Vector2(0, -length * _first / _rows.Count);
    }

    void ScrollTo(int first)
    {
        // The top row is held between 0 and count - shown, so the window is always full and the
        // hover loop in ScrollLobby stays inside _rows.
        first = Mathf.Clamp(first, 0, Mathf.Max(0, _rows.Count - _shown));
        if (first == _first) return;
        _first = first;
        PlaceRows();
    }

    void ShowRow(int index)
    {
        if (index < 0) return;
        // Scrolls the least needed to bring the row inside the window.
        if (index < _first) ScrollTo(index);
        else if (index >= _first + _shown) ScrollTo(index - _shown + 1);
    }

    void ScrollLobby()
    {
        var menu = MenuManager.instance;
        // Scrolls only when rows overflow and this block's page is the current one.
        if (_rows.Count <= _shown || !menu || menu.currentMenuPage != _page) return;

        float wheel = SemiFunc.InputScrollY();
        // Wheel up moves toward the first row.
        if (wheel != 0 && MouseOver(_lobbyPanel))
            ScrollTo(_first + (wheel > 0 ? -1 : 1));

        // Stepping onto a row past either edge of the window slides the rows under the
        // pointer, so a new row arrives as its button is about to take the cursor.
        int hovered = -1;
        for (int i = _first; i < _first + _shown; i++)
            if (_rows[i].Button.menuButton.hovering) { hovered = i; break; }
        // Acts only when the hovered row changes, so resting on an edge row scrolls once, not
        // every frame.
        if (hovered == _lastHovered) return;
        _lastHovered = hovered;

        // Row 0 and the last row never trigger a slide, because nothing lies beyond them.
        bool headward = hovered > 0 && hovered == _first;
        bool tailward = hovered >= 0 && hovered < _rows.Count - 1 && hovered == _first + _shown - 1;
        if ((headward || tailward) && !MouseOver(_rows[hovered].Rect))
            ScrollTo(_first + (headward ? -1 : 1));
    }

    bool MouseOver(RectTransform rect) =>
        SemiFunc.UIMouseHover(_page, rect);

    // -- Updates ------------------------------------------------------

    void Update()
    {
        if (_lobby)
        {
            var watching = Plugin.VoteInLobbyMenu.Value;
            if (_lobbyBody.gameObject.activeSelf != watching)
                _lobbyBody.gameObject.SetActive(watching);
            if (!watching) return;
        }
        // While the truck page is open, the escape menu is held off.
        if (!_lobby && GameDirector.instance) GameDirector.instance.disableEscMenuTimer = 0.2f;
        Refresh();
        if (_lobby) ScrollLobby();
    }

    void Refresh()
    {
        // Rows and text columns are rebuilt only when the session revision moves; button colours
        // below are redone every frame.
        bool synced = VoteSession.Revision != _seenRevision;
        if (synced) SyncRows();

        // The winner as the reveal shows it, where the reveal is up.
        var phase = VoteSession.Phase;
        var blocked = HostCheck.Problem;
        bool canVote = phase == Phase.Open && !blocked.HasValue;
        var winner = VoteUi.Instance ? VoteUi.Instance.RevealedWinner : VoteSession.Winner;
        var mine = VoteSession.MyVote;

        _status.text = blocked?.Line1 ?? Status(phase, winner);
        // The shift-click hint shows only to the host of a multiplayer game while a vote can be
        // cast.
        _hostHint.text = canVote && VoteSession.IsHost && SemiFunc.IsMultiplayer() ? HostHint : "";

        // Keep the winner's row on screen in the lobby.
        if (_lobby && winner != _followedWinner)
        {
            _followedWinner = winner;
            // FindIndex gives -1 when the winner has no row; ShowRow ignores negatives.
            if (winner != null) ShowRow(_rows.FindIndex(r => r.Choice == winner));
        }

        foreach (var row in _rows)
        {
            // Amber marks your vote while voting is open, else the winner; the other rows
            // dim once the vote is settled or blocked.
            bool picked = blocked == null && (canVote ? row.Choice == mine : row.Choice == winner);
            bool settled = blocked != null || (!canVote && winner != null);
            row.Button.menuButton.colorNormal = picked ? Ui.Amber : settled ? Ui.WithAlpha(_normal, 0.45f) : _normal;
        }

        // The text columns below depend only on session data, so they wait for a new revision.
        if (!synced) return;
        _seenRevision = VoteSession.Revision;
        string hint = blocked?.Line2 ?? (VoteSession.Shortlisted
            ? $"{VoteSession.Candidates.Count} OF {VoteSession.MapsAllowed} MAPS, DRAWN AT RANDOM" : "");
        _hint.text = hint;
        if (_hintElement) _hintElement.visibility = hint.Length > 0;

        // No odds while blocked or once the host has picked; the Odds column then stays empty.
        var odds = blocked == null && VoteSession.HostPick == null ? CurrentOdds() : null;
        foreach (var row in _rows)
        {
            var voters = VoteSession.Votes.Where(v => v.Value == row.Choice)
                .Select(v => v.Key).OrderBy(a => a).ToList();
            row.Count.text = voters.Count > 0 ? voters.Count.ToString() : "";
            row.Voters.text = string.Join(" ", voters.Select(a =>
                $"<color=#{Ui.HexOf(Ui.PlayerColor(a))}>{VoteSession.PlayerName(a).ToUpperInvariant()}</color>"));
            // The table names every map that could be drawn, so a row with no ballot on
            // it is not one the roll can take: it was drawn out under the rule.
            row.Odds.text = odds != null && row.Choice != VoteLogic.RandomChoice && odds.TryGetValue(row.Choice, out float chance) ? Percent(chance) : "";
        }
    }

    /// Running while a vote is open, so a voter can see what they stand to gain or lose by
    /// switching. Computed locally from the same tally the roll uses (see VoteSession.Odds).
    static Dictionary<string, float> CurrentOdds() =>
        VoteLogic.ValidBallots(VoteSession.Candidates, VoteSession.Votes.Values).Count == 0
            ? null : VoteSession.Odds();

    static string Percent(float chance)
    {
        if (chance <= 0) return "";
        int whole = Mathf.RoundToInt(chance * 100);
        // Rounding alone would show 0.996 as 100%; "100%" is kept for chance above 0.9999, and
        // anything rounding to zero shows "<1%".
        return whole < 1 ? "<1%" : whole < 100 ? $"{whole}%" : chance > 0.9999f ? "100%" : "99%";
    }

    string Status(Phase phase, string winner) =>
        phase switch
        {
            Phase.Open => $"{VoteSession.Votes.Count}/{VoteSession.PlayerCount} VOTED" +
                (_lobby ? "   ROLLS WHEN THE HOST STARTS" : "   ROLLS ON DEPARTURE"),
            _ when winner != null =>
                (VoteSession.HostPickedMap ? "HOST'S PICK" : "NEXT MAP") + $"  <color=#{Ui.HexOf(Ui.Amber)}>{MapInfo.DisplayName(winner)}</color>",
            Phase.Revealing => "ROLLING...",
            _ => "WAITING FOR HOST",
        };

    static TMP_FontAsset MenuFont(Transform page)
    {
        var button = page.GetComponentInChildren<MenuButton>(true);
        var label = button ? button.GetComponentInChildren<TMP>(true)
            : page.GetComponentInChildren<TMP>(true);
        return label ? label.font : null;
    }

    TMP Label(string name, Transform parent, float size, Color color, Vector2 position,
        Vector2 box, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        var label = Ui.Label(name, parent, size, color, align, font: _font);
        // Pivot at the bottom left, so positions are given from the row's corner.
        label.rectTransform.pivot = Vector2.zero;
        label.rectTransform.localPosition = position;
        label.rectTransform.sizeDelta = box;
        return label;
    }

    static string Fit(TMP_Text label, string text, float maxWidth)
    {
        if (label.GetPreferredValues(text).x <= maxWidth) return text;
        // Tries ever shorter prefixes plus "...", keeping at least two characters; if even that is
        // too wide the full text is returned.
        for (int i = text.Length - 1; i > 1; i--)
        {
            var candidate = text[..i].TrimEnd() + "...";
            if (label.GetPreferredValues(candidate).x <= maxWidth) return candidate;
        }
        return text;
    }

    sealed class Row
    {
        public string Choice = "";
        public RectTransform Rect;
        public REPOButton Button;
        public TMP Voters, Count, Odds;
    }
}
