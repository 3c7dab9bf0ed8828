/*
 * Draws the crew rhythm panel as immediate-mode GUI. Layout places a box under the minimap, and
 * each OnGUI pass Draw fills it with an animated drum, a timing meter for the current beat, a
 * shared-stroke bonus line and a scrolling list of rowers with their last grades. Draw reads only
 * the frame, rhythm and time handed in, so the caller decides what is shown and when. The styles
 * and the painted drum texture are built on the first Draw and kept across frames; Dispose
 * destroys the texture. Draw restores the caller's GUI colour when it finishes.
 */
using System;
using UnityEngine;

namespace BetterRowing;

public sealed class RowingCrewHud : IDisposable
{
    /// <summary>
    /// Public so stroke feedback elsewhere can use the same grade colours as the rows and the
    /// meter.
    /// </summary>
    public static readonly Color PerfectColor = new Color32(255, 209, 102, 255);
    public static readonly Color GoodColor = new Color32(102, 224, 128, 255);
    public static readonly Color MissColor = new Color32(255, 100, 100, 255);
    private static readonly Color Gold = new(.89f, .72f, .42f);
    private static readonly Color Muted = new(.59f, .65f, .68f);
    /// <summary>
    /// Panel width and row pitch are in the scaled GUI units the caller sets up, not raw pixels.
    /// </summary>
    public const float Width = 244f, RowHeight = 24f;
    private GUIStyle _heading, _small, _name, _grade;
    private Texture2D _drum;
    private Vector2 _scroll;

    /// <summary>
    /// Places the panel 10 units below the minimap and right-aligned to its right edge. The panel
    /// is sized for one to eight rows before the list scrolls, and it is kept 12 units inside the
    /// screen.
    /// </summary>
    public static Rect Layout(Rect minimap, float width, float height, int count)
    {
        float hudWidth = Mathf.Min(Width, width - 24f);
        float y = Mathf.Max(12, minimap.yMax + 10f);
        // Example: a minimap ending at x 1900, y 260 on a 1920×1080 canvas with 3 rowers gives
        // width 244, y 270, height 80 + 72 = 152 and x 1656. With no room below, the height drops
        // to 0 and Draw skips the panel.
        float hudHeight = Mathf.Min(80f + Mathf.Clamp(count, 1, 8) * RowHeight, Mathf.Max(0, height - y - 12));
        return new Rect(Mathf.Clamp(minimap.xMax - hudWidth, 12, Mathf.Max(12, width - hudWidth - 12)), y, hudWidth, hudHeight);
    }

    /// <summary>
    /// Built lazily inside Draw because GUI.skin can only be read during OnGUI. After the first
    /// call, the null check on the heading style returns at once.
    /// </summary>
    private void Styles()
    {
        if (_heading != null) return;
        _heading = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, richText = false };
        _small = new GUIStyle(GUI.skin.label) { fontSize = 11, richText = false, clipping = TextClipping.Clip };
        _name = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = false, clipping = TextClipping.Clip };
        _grade = new GUIStyle(_name) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
    }

    public void Draw(Rect rect, RowingCrewFrame frame, RowingRhythm rhythm, double now,
        long localPlayer, bool active, bool soloTest = false, bool helmsmanSeated = false)
    {
        // The header strip takes 76 units and the list sits below it, so shorter panels are not
        // drawn at all.
        if (rect.height < 90) return;
        Styles();
        Color oldColor = GUI.color;
        Box(rect, new Color(.045f, .068f, .080f, .92f));
        Box(new Rect(rect.x, rect.y, rect.width, 2), Gold);
        GUI.BeginGroup(rect);

        int count = frame?.Rows.Length ?? 0;
        bool fresh = RowingCrewRules.Fresh(frame, rhythm, now);
        // The meter, the bonus line and the row grades all need this. Otherwise the drum rests and
        // rows read '--'.
        bool running = active && fresh && frame.Active;
        Drum(new Rect(6, 4, 48, 48), rhythm, now, running);
        Label(new Rect(62, 7, rect.width - 74, 21), !active ? "Rowing paused" : !fresh ? "Syncing..." : soloTest ? "Solo rowing" : "Crew rhythm",
            _heading, Gold);
        Label(new Rect(62, 27, rect.width - 74, 18),
            count + (count == 1 ? " rower" : " rowers") + (helmsmanSeated ? " + helm" : ""), _small, Muted);
        float meterY = 49f, meterX = 62f, meterWidth = rect.width - meterX - 12;
        Box(new Rect(meterX - 1, meterY - 1, meterWidth + 2, 8), new Color(.025f, .035f, .04f));
        Box(new Rect(meterX, meterY, meterWidth, 6), new Color(.15f, .21f, .23f));
        if (running && rhythm.CanSubmit(now))
        {
            float center = meterX + meterWidth * .5f;
            // Window and Perfect are mapped to fractions of the period on each side of the centre.
            // With Period 2 s, Window .22 s and a 170-unit meter, the green band spans 18.7 units
            // either way. Red, green and gold are drawn in that order so each narrower band covers
            // the wider one.
            float windowWidth = rhythm.Window / rhythm.Period * meterWidth;
            float perfectWidth = rhythm.Perfect / rhythm.Period * meterWidth;
            Box(new Rect(meterX, meterY, meterWidth, 6), MissColor);
            Box(new Rect(center - windowWidth, meterY, windowWidth * 2, 6), GoodColor);
            Box(new Rect(center - perfectWidth, meterY, perfectWidth * 2, 6), PerfectColor);
            // The white marker sits Offset/Period of the meter width from the centre. For example,
            // an offset of .1 s at a 2 s period lands 8.5 units right of centre.
            float mark = center + (float)(rhythm.Offset(now) / rhythm.Period) * meterWidth;
            Box(new Rect(mark - 2.5f, meterY - 2, 5, 10), new Color(.025f, .035f, .04f));
            Box(new Rect(mark - 1, meterY - 2, 2, 10), Color.white);
        }
        bool forward = running && RowingCrewRules.Recent(frame.Forward, rhythm, now);
        bool backward = running && RowingCrewRules.Recent(frame.Back, rhythm, now);
        if (forward || backward)
        {
            string bonus = (forward ? Bonus(frame.Forward, "") : "") + (forward && backward ? "  /  " : "") + (backward ? Bonus(frame.Back, " back") : "");
            Label(new Rect(10, 57, rect.width - 20, 17), "Together " + bonus, _small, Gold);
        }

        Rect list = new Rect(8, 76, rect.width - 16, rect.height - 80);
        // Once the rows outgrow the list, a vertical scrollbar appears and the rows give up 16
        // units of width to it.
        bool scrolling = count * RowHeight > list.height + .5f;
        float width = list.width - (scrolling ? 16 : 0);
        _scroll = GUI.BeginScrollView(list, _scroll, new Rect(0, 0, width, Mathf.Max(list.height, count * RowHeight)));
        for (int index = 0; index < count; index++)
        {
            RowingCrewRow row = frame.Rows[index];
            float y = index * RowHeight;
            bool valid = running && RowingCrewRules.Recent(row, rhythm, now);
            // Grades come from the rules only for a recent stroke. A live rhythm with no recent
            // stroke shows 'Ready'.
            string grade = valid ? RowingCrewRules.GradeLabel(row, rhythm, now, soloTest) : (running ? "Ready" : "--");
            // A quality of .99 or more counts as perfect, anything above zero as good, and zero or
            // below as a miss. Rows without a recent stroke are greyed.
            Color color = !valid ? Muted : row.Quality >= .99f ? PerfectColor : row.Quality > 0 ? GoodColor : MissColor;
            Box(new Rect(0, y, width, 22), row.Player == localPlayer ? new Color(.13f, .21f, .23f) : new Color(.085f, .12f, .135f));
            Box(new Rect(0, y + 4, 2, 14), color);
            Label(new Rect(7, y + 1, width - 130, 21), row.Player == localPlayer ? "You" : row.Name,
                _name, new Color(.90f, .92f, .90f));
            Label(new Rect(width - 122, y + 1, 115, 21), grade, _grade, color);
        }
        GUI.EndScrollView();
        GUI.EndGroup();
        GUI.color = oldColor;
    }

    /// <summary>
    /// When the rhythm is not live, the drum is greyed, does not pulse, and the sticks stay at a
    /// fixed .35 lift.
    /// </summary>
    private void Drum(Rect rect, RowingRhythm rhythm, double now, bool live)
    {
        // Unity's object test also treats a destroyed texture as absent, so after Dispose the next
        // draw paints a new drum.
        if (!_drum) _drum = CreateDrum();

        float strike = live ? RowingDrumCue.Strike(rhythm, now) : 0;
        float lift = live ? RowingDrumCue.Lift(rhythm, now) : .35f;
        GUI.color = Color.Lerp(live ? Color.white : new Color(.55f, .55f, .55f), PerfectColor, strike * .55f);
        // A strike widens the drum by the strike amount on each side and squeezes it from top and
        // bottom. It also blends the drum toward PerfectColor by strike × .55.
        GUI.DrawTexture(new Rect(rect.x - strike, rect.y + 12 + strike, rect.width + strike * 2,
            rect.height - 10 - strike * 2), _drum);
        GUI.color = Color.white;
        // Lift raises the stick tips. Per unit of lift, the left tip moves 12 units left and 20
        // up, and the right tip moves 10 right and 19 up.
        Stick(new Vector2(rect.x + 8, rect.y + 5), new Vector2(rect.x + 22 - lift * 12, rect.y + 23 - lift * 20));
        Stick(new Vector2(rect.x + 40, rect.y + 5), new Vector2(rect.x + 30 + lift * 10, rect.y + 24 - lift * 19));
    }

    /// <summary>
    /// Draws a 2-unit shaft along the x axis from the handle with a lighter tip block at its end.
    /// The shaft is drawn while the matrix is rotated so that it points at the tip, then the saved
    /// matrix is put back.
    /// </summary>
    private static void Stick(Vector2 from, Vector2 to)
    {
        Matrix4x4 old = GUI.matrix;
        Vector2 delta = to - from;
        // Rotate the immediate-mode canvas by its angle; the pivot is the handle.
        GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
        Box(new Rect(from.x, from.y - 1, delta.magnitude, 2), new Color(.68f, .45f, .22f));
        Box(new Rect(from.x + delta.magnitude - 4, from.y - 2.5f, 6, 5), new Color(.89f, .77f, .51f));
        GUI.matrix = old;
    }

    /// <summary>
    /// Paints a 96×96 drum on the CPU: a wooden body between rows 20 and 67 with dark vertical
    /// bands, lighter rims and crossing lacing, topped by an elliptical head. Texture rows count up
    /// from the bottom, so row 67 appears near the top.
    /// </summary>
    private static Texture2D CreateDrum()
    {
        const int Size = 96;
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            name = "BetterRowing_HudDrum",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            float dx = x - Size / 2f;
            // The body's half-width grows along a quarter sine, from 29 pixels at row 20 to 34 at
            // row 67.
            float halfWidth = 29 + 5 * Mathf.Sin(Mathf.Clamp01((y - 20) / 47f) * Mathf.PI * .5f);
            Color color = Color.clear;
            if (y >= 20 && y <= 67 && Mathf.Abs(dx) <= halfWidth)
            {
                float band = (x + 3) % 12 < 2 ? .65f : 1;
                float lighting = .94f + .06f * Mathf.Sin(x * 8 + y * .7f);
                color = new Color(.38f, .23f, .12f) * band * lighting;
                color.a = 1;
                if (y < 24 || y > 60) color = new Color(.58f, .42f, .21f);
                // The two cords have opposite slopes of .34 pixel per row and repeat every 15
                // pixels, so they cross into diamond lacing. Adding Size keeps the modulo operand
                // positive.
                float stitch = (y - 25) * .34f;
                float stiffCord = Mathf.Abs((x + stitch + Size) % 15f - 7.5f);
                float lacingCord = Mathf.Abs((x - stitch + Size) % 15f - 7.5f);
                if (y > 25 && y < 60 && (stiffCord < .7f || lacingCord < .7f))
                    color = new Color(.70f, .58f, .37f);
            }
            // The head is an ellipse 35 by 11 pixels centred on the body's top row, and it
            // overwrites the body where they overlap. Its outer band, where the normalised
            // distance is above .78, is painted as a dark rim.
            float head = dx * dx / (35f * 35f) + (y - 67) * (y - 67) / (11f * 11f);
            if (head <= 1)
            {
                color = head > .78f ? new Color(.37f, .25f, .13f) :
                    new Color(.75f, .65f, .43f) * (.94f + .06f * Mathf.Sin(x * 3 + y * 7));
                color.a = 1;
            }
            texture.SetPixel(x, y, color);
        }
        // Uploads the pixels without mipmaps and drops the CPU copy, so the texture cannot be read
        // or repainted afterwards.
        texture.Apply(false, true);
        return texture;
    }

    public void Dispose()
    {
        // Unity textures are not freed by garbage collection, so the texture has to be destroyed
        // explicitly here.
        if (_drum) UnityEngine.Object.Destroy(_drum);
        _drum = null;
    }

    private static string Bonus(RowingCrewBonus value, string direction) =>
        "+" + RowingCrewRules.BonusPercent(value.Count) + "%" + direction;

    private static void Label(Rect rect, string text, GUIStyle style, Color color)
    {
        GUI.color = color;
        GUI.Label(rect, text, style);
        GUI.color = Color.white;
    }

    private static void Box(Rect rect, Color color)
    {
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = Color.white;
    }
}
