/*
 * Declares a single enumeration of 58 named icon keys, with no logic beyond the names themselves.
 */
namespace Gaea.Internals
{
    /// <summary>
    /// No member sets an explicit value, so each one takes its position counted from zero:
    /// arrow_bottom_left is 0, arrow_bottom_right is 1, and x is 57. Inserting, removing or
    /// reordering members shifts every later number, which changes the meaning of any key stored or
    /// compared as an integer.
    /// </summary>
    public enum IconKey
    {
        arrow_bottom_left,
        arrow_bottom_right,
        arrow_bottom,
        arrow_left,
        arrow_right,
        arrow_top_left,
        arrow_top_right,
        arrow_top,
        bookmark,
        browser,
        calendar,
        call_phone,
        camera,
        chevron_bottom,
        chevron_left,
        chevron_right,
        chevron_top,
        chevrons_bottom,
        chevrons_left,
        chevrons_right,
        circle_arrow_bottom,
        circle_arrow_left,
        circle_arrow_right,
        circle_arrow_top,
        circle_chevron_bottom,
        circle_chevron_left,
        circle_chevron_right,
        circle_chevron_top,
        circle_chevrons_top,
        circle_minus,
        circle_plus,
        circle_x,
        copy,
        external_link,
        eye,
        file,
        folder,
        globe,
        heart,
        info,
        padlock,
        mail,
        menu,
        minus,
        options,
        paperclip_vertical,
        paperclip,
        pencil,
        pin,
        plus,
        printer,
        question_circle,
        search,
        star,
        target,
        time,
        wi_fi,
        x,
    }
}
