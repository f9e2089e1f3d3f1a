/*
 * Shows the map vote inside the game's menus in two forms. BuildLobby adds a fixed panel to the
 * lobby page, and ToggleTruckPage opens or closes a single popup page on the truck. Each board
 * joins the static Live list from Awake to OnDestroy, so Active can find the board on the current
 * menu page for number-key voting. Every frame, Update calls Refresh. Refresh compares
 * VoteSession.Revision with the last revision it saw, and only on a change does it rebuild rows
 * through SyncRows and rewrite hints, counts and voter names; status text and button colours are
 * restyled every frame. Rows follow Options: the random choice first, then each candidate found in
 * the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MapVote;

/// <summary>The vote as the game's own menu: a REPOPopupPage on the truck, a bordered panel in the lobby.</summary>
internal sealed class NativeBoard : MonoBehaviour
{
    /// <summary>
    /// Lobby layout in the page's local units: the panel's top-left corner sits at (380, 310) and
    /// it reaches down to 23, giving a height of 287.
    /// </summary>
    private const float LobbyLeft = 380f;
    private const float LobbyTop = 310f;
    private const float LobbyBottom = 23f;
    private const float LobbyWidth = 310f;
    private const float LobbyHeader = 62f;
    private const float Pad = 10f;
    /// <summary>
    /// This caps the row height and is also the title's font size. Lobby rows shrink below it when
    /// there are many options.
    /// </summary>
    private const float MaxPitch = 24f;
    private const float MaxNameSize = 18f;

    private static readonly List<NativeBoard> Live = new();
    /// <summary>
    /// The single truck popup. It is cleared by CloseTruckPage so the next toggle creates a fresh
    /// page.
    /// </summary>
    private static REPOPopupPage _truckPage;

    private MenuPage _page;
    private bool _lobby;
    private RectTransform _lobbyBody;
    private RectTransform _lobbyPanel;
    private REPOPopupPage _popup;
    private float _rowWidth;
    private TMP_FontAsset _font;
    private TextMeshProUGUI _status, _hint;
    private REPOScrollViewElement _hintElement;
    private readonly List<Row> _rows = new();
    private Color _normal = Color.gray;
    /// <summary>
    /// Starting at -1 makes the first Refresh treat the session as changed, so rows are built on
    /// first use.
    /// </summary>
    private int _seenRevision = -1;

    /// <summary>The board shown on the menu page in front of us, if any.</summary>
    public static NativeBoard Active
    {
        get
        {
            // Without a menu manager or a current page, Active is null and number keys have no
            // board to act on.
            var page = MenuManager.instance && MenuManager.instance.currentMenuPage ? MenuManager.instance.currentMenuPage : null;
            return page ? Live.FirstOrDefault(b => b._page == page) : null;
        }
    }

    private void Awake() => Live.Add(this);

    private void OnDestroy() => Live.Remove(this);

    /// <summary>The standing panel on the lobby's main menu, openable before a host joins.</summary>
    public static void BuildLobby(Transform page)
    {
        var mod = Ui.Rect("MapVotePlusPlus", page);
        mod.pivot = new Vector2(0, 1);
        mod.localPosition = new Vector2(LobbyLeft, LobbyTop);
        mod.sizeDelta = new Vector2(LobbyWidth, LobbyTop - LobbyBottom);

        var body = Ui.Rect("Body", mod);
        body.pivot = new Vector2(0, 1);
        body.localPosition = Vector2.zero;
        body.sizeDelta = mod.sizeDelta;

        // The panel's size is left unset here; SyncRows sizes it once the number of rows is known.
        var panel = Ui.Image("Panel", body, Ui.WithAlpha(Color.black, 0.62f)).rectTransform;
        panel.pivot = new Vector2(0, 1);
        panel.localPosition = Vector2.zero;

        var board = mod.gameObject.AddComponent<NativeBoard>();
        board._page = page.GetComponent<MenuPage>();
        board._lobby = true;
        board._lobbyBody = body;
        board._lobbyPanel = panel;
        board._rowWidth = LobbyWidth - 2 * Pad;
        board._font = MenuFont(page);

        var w = board._rowWidth;
        // Labels use a bottom-left pivot, so these y values place each label's bottom edge below
        // the body's top.
        board.Label("Title", body, MaxPitch, Ui.Amber, new Vector2(Pad, -38), new Vector2(w, 28), TextAlignmentOptions.MidlineLeft).text = "MAP VOTE";
        board._hint = board.Label("Hint", body, 11, Ui.Muted, new Vector2(Pad, -35), new Vector2(w, 16), TextAlignmentOptions.MidlineRight);
        board._status = board.Label("Status", body, 11, Ui.Muted, new Vector2(Pad, -Pad - 46), new Vector2(w, 16), TextAlignmentOptions.MidlineLeft);

        var underline = Ui.Image("Line", body, Ui.WithAlpha(Ui.Amber, 0.8f)).rectTransform;
        underline.pivot = Vector2.zero;
        underline.localPosition = new Vector2(Pad, -59);
        underline.sizeDelta = new Vector2(w, 1.5f);

        // Refresh runs before the body may be hidden, so the rows and text exist when the setting
        // later shows it.
        board.Refresh();
        body.gameObject.SetActive(Plugin.VoteInLobbyMenu.Value);
    }

    public static void ToggleTruckPage()
    {
        if (IsOpen(_truckPage)) { CloseTruckPage(); return; }
        // The popup is not opened over another open menu page.
        if (!MenuManager.instance || MenuManager.instance.currentMenuPage) return;

        var page = MenuAPI.CreateREPOPopupPage("MAP VOTE", REPOPopupPage.PresetSide.Right, false, true, 0f);
        var board = page.gameObject.AddComponent<NativeBoard>();
        board._page = page.menuPage;
        board._popup = page;
        board._rowWidth = page.maskRectTransform.sizeDelta.x - Pad;
        board._font = MenuFont(page.transform);

        page.AddElementToScrollView(scroller =>
        {
            board._hint = board.Label("Hint", scroller, 12, Ui.Muted, Vector2.zero, new Vector2(board._rowWidth, MaxNameSize), TextAlignmentOptions.MidlineLeft);
            return board._hint.rectTransform;
        });
        // The hint's element is kept so Refresh can drop it from the scroll layout when there is
        // no hint.
        board._hintElement = board._hint.GetComponent<REPOScrollViewElement>();
        page.AddElementToScrollView(scroller =>
        {
            board._status = board.Label("Status", scroller, 12, Ui.Muted, Vector2.zero, new Vector2(board._rowWidth, 20), TextAlignmentOptions.MidlineLeft);
            return board._status.rectTransform;
        }, 0f, 4f);

        // Rows are added before OpenPage, and _truckPage is set only after the page has opened and
        // been filled.
        board.SyncRows();
        page.OpenPage(false);
        board.Refresh();
        _truckPage = page;
    }

    public static void CloseTruckPage()
    {
        if (IsOpen(_truckPage)) _truckPage.ClosePage(true);
        _truckPage = null;
    }

    /// <summary>A page that is closing counts as closed, so the board can be reopened during ClosePage's exit animation.</summary>
    private static bool IsOpen(REPOPopupPage page) =>
        page && page.menuPage.currentPageState is not (MenuPage.PageState.Closing or MenuPage.PageState.Deactivating);

    private static List<(string choice, Level level)> Options()
    {
        // Candidate names that don't match a pool level are dropped, and the rest keep candidate
        // order after the random entry.
        var pool = VoteSession.Pool;
        var seen = VoteSession.Candidates
            .Select(n => pool.FirstOrDefault(l => l.name == n))
            .Where(l => l);
        return new[] { ("__random__", (Level)null) }.Concat(seen.Select(l => (l.name, l))).ToList();
    }

    private void SyncRows()
    {
        var options = Options();
        // If the choice list matches the existing rows in order, the rows are kept as they are.
        if (options.Select(o => o.Item1).SequenceEqual(_rows.Select(r => r.Choice))) return;

        // Rows are deactivated and detached before Destroy, which runs at the end of the frame, so
        // the old rows don't show beside the new ones.
        foreach (var row in _rows) { row.Rect.gameObject.SetActive(false); row.Rect.SetParent(null, false); Destroy(row.Rect.gameObject); }
        _rows.Clear();

        if (_lobby)
        {
            // Rows fit 215 units. With 12 options the pitch is 17.9 and the panel is 62 + 215 + 10
            // = 287 tall. With 5 options the pitch is capped at 24 and the panel is 192 tall.
            var pitch = Mathf.Min(MaxPitch, 215f / options.Count);
            _lobbyPanel.sizeDelta = new Vector2(LobbyWidth, LobbyHeader + options.Count * pitch + Pad);
            var y = -LobbyHeader;
            // Row pivots are bottom-left, so y drops by one pitch before each row is placed.
            foreach (var (choice, level) in options) { y -= pitch; BuildRow(_lobbyBody, choice, level, new Vector2(Pad, y), _rowWidth, pitch); }
        }
        else
        {
            foreach (var (choice, level) in options)
                _popup.AddElementToScrollView(scroller => BuildRow(scroller, choice, level, Vector2.zero, _rowWidth, MaxPitch));
            // Without this refresh the scroll view would not lay out the newly added rows.
            _popup.scrollView.UpdateElements();
        }
    }

    private RectTransform BuildRow(Transform parent, string choice, Level level, Vector2 position, float width, float pitch)
    {
        var rowRect = Ui.Rect(choice, parent);
        rowRect.pivot = Vector2.zero;
        rowRect.localPosition = position;
        rowRect.sizeDelta = new Vector2(width, pitch);

        var info = level ? MapInfo.Get(level) : null;

        var tab = Ui.Image("Tab", rowRect, info?.Color ?? Ui.Amber).rectTransform;
        tab.pivot = Vector2.zero;
        tab.localPosition = new Vector2(0, pitch * 0.2f);
        tab.sizeDelta = new Vector2(3, pitch * 0.6f);

        // The thumbnail is 2 px inset top and bottom at a 1.8 aspect: a pitch of 24 gives 36×20.
        var thumb = pitch - 4;
        var thumbWidth = thumb * 1.8f;
        Thumbnail(rowRect, info, new Vector2(6, 2), new Vector2(thumbWidth, thumb));

        var nameSize = Mathf.Min(MaxNameSize, pitch * 0.75f);
        var textLeft = thumbWidth + 12;
        // The map name spans from just past the thumbnail to 62% of the width. Voter names fill
        // the space from there up to the 28-unit count column.
        var votersRight = width * 0.62f;

        var button = MenuAPI.CreateREPOButton(choice, () => Vote(choice), rowRect, default(Vector2));
        var t = button.labelTMP;
        t.fontSize = nameSize;
        t.text = Fit(t, MapInfo.DisplayName(choice), votersRight - textLeft - 4);
        // The label is centred vertically using the height of "Ag", a sample with both ascender
        // and descender, clamped at 0 for short rows.
        button.rectTransform.localPosition = new Vector2(textLeft, Mathf.Max(0, (pitch - t.GetPreferredValues("Ag").y) / 2));
        // Refresh uses this as the button's default colour when restoring unselected rows.
        _normal = button.menuButton.colorNormal;

        var voters = Label("Voters", rowRect, nameSize * 0.62f, Ui.Muted, new Vector2(votersRight, 0), new Vector2(width - votersRight - 34, pitch), TextAlignmentOptions.MidlineRight);
        var count = Label("Count", rowRect, nameSize, Ui.Text, new Vector2(width - 28, 0), new Vector2(28, pitch), TextAlignmentOptions.MidlineRight);
        _rows.Add(new Row { Choice = choice, Rect = rowRect, Button = button, Voters = voters, Count = count });

        return rowRect;
    }

    /// <summary>The map's own loading screen, or a coloured swatch with its initial.</summary>
    private void Thumbnail(RectTransform row, MapInfo info, Vector2 position, Vector2 size)
    {
        var rect = Ui.Rect("Thumb", row);
        rect.pivot = Vector2.zero;
        rect.localPosition = position;
        rect.sizeDelta = size;

        var image = rect.gameObject.AddComponent<RawImage>();
        image.raycastTarget = false;

        if (info?.Art)
        {
            image.texture = info.Art;
            // The art is cropped to the thumbnail's own aspect so it fills the box without
            // stretching.
            image.uvRect = MapInfo.Crop(info.ArtUv, info.Art, size.x / size.y);
            return;
        }

        image.color = info != null ? Color.Lerp(Ui.Ink, info.Color, 0.55f) : Ui.WithAlpha(Ui.Amber, 0.22f);
        var mark = Ui.Label("Mark", rect, size.y * 0.8f, info != null ? Ui.WithAlpha(Ui.Ink, 0.75f) : Ui.Amber,
                            TextAlignmentOptions.Center, FontStyles.Normal, _font);
        Ui.Fill(mark.rectTransform);
        // The random row, which has no info, or a map with an empty name shows "?".
        mark.text = info == null ? "?" : info.Name.Length > 0 ? info.Name.Substring(0, 1) : "?";
    }

    private static void Vote(string choice)
    {
        if (VoteSession.Phase == Phase.Open) VoteSession.Cast(choice);
    }

    /// <summary>Number-key voting.</summary>
    public void QuickVote(int index)
    {
        if (index >= _rows.Count) return;
        // Outside the open phase, a valid key gives a dud click and casts nothing.
        if (VoteSession.Phase != Phase.Open)
        {
            Ui.Click(MenuManager.MenuClickEffectType.Dud);
            return;
        }
        VoteSession.Cast(_rows[index].Choice);
        Ui.Click(MenuManager.MenuClickEffectType.Confirm);
    }

    private void Update()
    {
        if (_lobby)
        {
            var visible = Plugin.VoteInLobbyMenu.Value;
            // Visibility follows the config setting live, and activeSelf is changed only when it
            // differs.
            if (_lobbyBody.gameObject.activeSelf != visible) _lobbyBody.gameObject.SetActive(visible);
            if (!visible) return;
        }

        // While the truck board exists, the game's esc-menu timer is reset to 0.2 s every frame,
        // so it never runs down.
        if (!_lobby && GameDirector.instance) GameDirector.instance.disableEscMenuTimer = 0.2f;

        Refresh();
    }

    private void Refresh()
    {
        var changed = VoteSession.Revision != _seenRevision;
        if (changed) SyncRows();

        var phase = VoteSession.Phase;
        var open = phase == Phase.Open;
        // When VoteUi exists, only the winner it has revealed is shown, so the result isn't shown
        // here before the reveal.
        var winner = VoteUi.Instance ? VoteUi.Instance.RevealedWinner : VoteSession.Winner;
        var mine = VoteSession.MyVote;
        _status.text = Status(phase, winner);

        foreach (var row in _rows)
        {
            var selected = open ? row.Choice == mine : row.Choice == winner;
            // The selected row is amber. Once voting has closed with a winner, every other row is
            // dimmed to 45% alpha; otherwise rows keep the default colour.
            row.Button.menuButton.colorNormal = selected ? Ui.Amber : !open && winner != null ? Ui.WithAlpha(_normal, 0.45f) : _normal;
        }

        if (!changed) return;
        _seenRevision = VoteSession.Revision;

        // The hint appears only when the candidates are a shortlist drawn from a larger pool.
        var hint = VoteSession.Shortlisted
            ? $"{VoteSession.Candidates.Count} OF {VoteSession.PoolNames.Count} MAPS, DRAWN AT RANDOM"
            : "";
        _hint.text = hint;
        if (_hintElement) _hintElement.visibility = hint.Length > 0;

        foreach (var row in _rows)
        {
            // Voter ids are sorted so that names keep a stable order between refreshes.
            var ids = VoteSession.Votes.Where(v => v.Value == row.Choice).Select(v => v.Key).OrderBy(id => id).ToList();
            row.Count.text = ids.Count > 0 ? ids.Count.ToString() : "";
            row.Voters.text = string.Join(" ", ids.Select(id =>
                $"<color=#{Ui.HexOf(Ui.PlayerColor(id))}>{VoteSession.PlayerName(id).ToUpperInvariant()}</color>"));
        }
    }

    private string Status(Phase phase, string winner)
    {
        var count = $"{VoteSession.Votes.Count}/{VoteSession.PlayerCount} VOTED";
        var left = VoteSession.SecondsLeft;

        return phase switch
        {
            Phase.Open => left >= 0 ? $"{count}   CLOSES IN {Mathf.CeilToInt(left)}S"
                        : _lobby ? $"{count}   ROLLS WHEN THE HOST STARTS" : $"{count}   NO VOTES = RANDOM",
            _ when winner != null => $"NEXT MAP  <color=#{Ui.HexOf(Ui.Amber)}>{MapInfo.DisplayName(winner)}</color>",
            Phase.Revealing => "ROLLING...",
            _ => "WAITING FOR HOST",
        };
    }

    private static TMP_FontAsset MenuFont(Transform page)
    {
        // The font is taken from the page's first menu button label, or else from any label. It is
        // null if the page has none.
        var button = page.GetComponentInChildren<MenuButton>(true);
        var label = button ? button.GetComponentInChildren<TextMeshProUGUI>(true)
                 : page.GetComponentInChildren<TextMeshProUGUI>(true);
        return label ? label.font : null;
    }

    private TextMeshProUGUI Label(string name, Transform parent, float size, Color color, Vector2 position, Vector2 box,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        var label = Ui.Label(name, parent, size, color, align, FontStyles.Normal, _font);
        var rect = label.rectTransform;
        rect.pivot = Vector2.zero;
        rect.localPosition = position;
        rect.sizeDelta = box;
        return label;
    }

    private static string Fit(TMP_Text label, string text, float maxWidth)
    {
        // Characters are cut from the end until text plus "..." fits, keeping at least two
        // characters. If nothing fits, the full text is returned.
        if (label.GetPreferredValues(text).x <= maxWidth) return text;
        for (var i = text.Length - 1; i > 1; i--)
        {
            var candidate = text.Substring(0, i).TrimEnd() + "...";
            if (label.GetPreferredValues(candidate).x <= maxWidth) return candidate;
        }
        return text;
    }

    private sealed class Row
    {
        public string Choice = "";
        public RectTransform Rect;
        public REPOButton Button;
        public TextMeshProUGUI Voters, Count;
    }
}
