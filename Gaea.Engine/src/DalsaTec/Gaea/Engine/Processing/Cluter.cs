/*
 * Turns a single-channel map into a three-channel colour map, and holds the fixed colour tables
 * used for that. ApplyPaletteMap clamps each pixel to 0..1 and blends linearly between the two
 * nearest entries of an evenly spaced Vector3 palette, working on rows in parallel. ApplyColorRamp
 * spreads a list of colours evenly over 0..1 and passes the stops to ApplyGradient. ApplyGradient
 * fits one monotone cubic spline per channel, keyed on each stop's W, and evaluates it for every
 * pixel. The palettes are built once by static initializers, in declaration order, from
 * string-table lookups and constants. AllCluts gathers the preset tables into one list that can be
 * indexed, and each method returns a new three-channel Map with the input's resolution.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Processing;

/// <summary>
/// Has no instance state. The mapping methods share nothing but their arguments and locals, so they
/// can run at the same time on different maps.
/// </summary>
public static class Cluter
{
    // The five mask gradients' colours are not shipped: each is a plain grey ramp.
    public static Color[] GrayScale => MaskRamp();
    public static Color[] BlueGrayDark => MaskRamp();
    public static Color[] GreenGray => MaskRamp();
    public static Color[] OrangeMasterpiece => MaskRamp();
    public static Color[] RedGreen => MaskRamp();

    private static Color[] MaskRamp() => Enumerable.Range(0, 256).Select(i => new Color(i / 255f)).ToArray();

    /// <summary>
    /// Holds seven entries, each converted through ToVector3(true). The first two take components
    /// from NumericConstants.hqi, and the rest are built from plain 0 and 1 components, apart from
    /// one hqi green value. It is not part of AllCluts.
    /// </summary>
    internal static Vector3[] BasePalette = [new Color(NumericConstants.hqi(76), 0f, 1f).ToVector3(true),new Color(NumericConstants.hqi(77), 0f, NumericConstants.hqi(78)).ToVector3(true),new Color(0f, 0f, 1f).ToVector3(true),new Color(0f, 1f, 0f).ToVector3(true),new Color(1f, 1f, 0f).ToVector3(true),new Color(1f, NumericConstants.hqi(2), 0f).ToVector3(true),new Color(1f, 0f, 0f).ToVector3(true)];
    /// <summary>
    /// Holds thirty colours, each read from the string table and converted the same way as the
    /// presets. It is not listed in AllCluts, so only code that names it directly reaches it.
    /// </summary>
    internal static Vector3[] ExtendedPalette = [new Color(StringTable.Lookup(23832)).ToVector3(true),new Color(StringTable.Lookup(23824)).ToVector3(true),new Color(StringTable.Lookup(23816)).ToVector3(true),new Color(StringTable.Lookup(23813)).ToVector3(true),new Color(StringTable.Lookup(23860)).ToVector3(true),new Color(StringTable.Lookup(23843)).ToVector3(true),new Color(StringTable.Lookup(24215)).ToVector3(true),new Color(StringTable.Lookup(24255)).ToVector3(true),new Color(StringTable.Lookup(24079)).ToVector3(true),new Color(StringTable.Lookup(24170)).ToVector3(true),new Color(StringTable.Lookup(24463)).ToVector3(true),new Color(StringTable.Lookup(24509)).ToVector3(true),new Color(StringTable.Lookup(8433)).ToVector3(true),new Color(StringTable.Lookup(8715)).ToVector3(true),new Color(StringTable.Lookup(9902)).ToVector3(true),new Color(StringTable.Lookup(9974)).ToVector3(true),new Color(StringTable.Lookup(9756)).ToVector3(true),new Color(StringTable.Lookup(9789)).ToVector3(true),new Color(StringTable.Lookup(9775)).ToVector3(true),new Color(StringTable.Lookup(10114)).ToVector3(true),new Color(StringTable.Lookup(10584)).ToVector3(true),new Color(StringTable.Lookup(10621)).ToVector3(true),new Color(StringTable.Lookup(10593)).ToVector3(true),new Color(StringTable.Lookup(10973)).ToVector3(true),new Color(StringTable.Lookup(10957)).ToVector3(true),new Color(StringTable.Lookup(11289)).ToVector3(true),new Color(StringTable.Lookup(12057)).ToVector3(true),new Color(StringTable.Lookup(12658)).ToVector3(true),new Color(StringTable.Lookup(14757)).ToVector3(true),new Color(StringTable.Lookup(14797)).ToVector3(true)];
    /// <summary>
    /// This table and the next two are raw Vector3 values and never go through
    /// Color.ToVector3(true). In ApplyPaletteMap, a two-entry table gives a single blend: input 0
    /// yields the first entry and input 1 yields the second.
    /// </summary>
    internal static Vector3[] AuxiliaryPaletteA =
    [
        new Vector3(1f),
        new Vector3(1f, 0f, 0f),
    ];
    /// <summary>
    /// Shares its first entry, Vector3(1f), with AuxiliaryPaletteA and differs only in the end
    /// entry. An input of 0.5 in ApplyPaletteMap gives (1, 0.5, 0.5) for A and (0.5, 0.5, 1) for
    /// this one.
    /// </summary>
    internal static Vector3[] AuxiliaryPaletteB =
    [
        new Vector3(1f),
        new Vector3(0f, 0f, 1f),
    ];
    /// <summary>
    /// Through ApplyPaletteMap, this runs from all zeros to all ones, so it copies the clamped
    /// input into R, G and B alike. For example, 0.3 gives t = 0.3, i = 0, j = 1 and f = 0.3, so
    /// the result is (0.3, 0.3, 0.3).
    /// </summary>
    internal static Vector3[] AuxiliaryPaletteC =
    [
        new Vector3(0f),
        new Vector3(1f),
    ];
    /// <summary>
    /// Sits at index 0 of AllCluts. With nine entries, ApplyPaletteMap gives each blend segment 1/8
    /// of the input range. An input of 0.5 gives t = 4 and lands exactly on the fifth entry.
    /// </summary>
    public static Vector3[] clutGlobal =
    [
        new Color(StringTable.Lookup(14603)).ToVector3(true),
        new Color(StringTable.Lookup(15278)).ToVector3(true),
        new Color(StringTable.Lookup(15344)).ToVector3(true),
        new Color(StringTable.Lookup(15125)).ToVector3(true),
        new Color(StringTable.Lookup(15752)).ToVector3(true),
        new Color(StringTable.Lookup(15788)).ToVector3(true),
        new Color(StringTable.Lookup(15828)).ToVector3(true),
        new Color(StringTable.Lookup(15870)).ToVector3(true),
        new Color(StringTable.Lookup(16365)).ToVector3(true),
    ];
    /// <summary>
    /// Index 1 of AllCluts, with sixteen entries, so each segment covers 1/15 of the input range.
    /// Order matters: the first entry is used for inputs at or below 0 and the last for inputs at
    /// or above 1.
    /// </summary>
    public static Vector3[] clutDesert =
    [
        new Color(StringTable.Lookup(26)).ToVector3(true),
        new Color(StringTable.Lookup(314)).ToVector3(true),
        new Color(StringTable.Lookup(333)).ToVector3(true),
        new Color(StringTable.Lookup(378)).ToVector3(true),
        new Color(StringTable.Lookup(533)).ToVector3(true),
        new Color(StringTable.Lookup(546)).ToVector3(true),
        new Color(StringTable.Lookup(598)).ToVector3(true),
        new Color(StringTable.Lookup(974)).ToVector3(true),
        new Color(StringTable.Lookup(1001)).ToVector3(true),
        new Color(StringTable.Lookup(783)).ToVector3(true),
        new Color(StringTable.Lookup(775)).ToVector3(true),
        new Color(StringTable.Lookup(858)).ToVector3(true),
        new Color(StringTable.Lookup(878)).ToVector3(true),
        new Color(StringTable.Lookup(1206)).ToVector3(true),
        new Color(StringTable.Lookup(1052)).ToVector3(true),
        new Color(StringTable.Lookup(1024)).ToVector3(true),
    ];
    /// <summary>
    /// Index 2 of AllCluts and one of the longest tables, with twenty-one entries. In
    /// ApplyPaletteMap, each segment spans 0.05 of the input, so an input of 0.42 gives t = 8.4 and
    /// blends 60% of entry 8 with 40% of entry 9.
    /// </summary>
    public static Vector3[] clutArid =
    [
        new Color(StringTable.Lookup(1110)).ToVector3(true),
        new Color(StringTable.Lookup(1521)).ToVector3(true),
        new Color(StringTable.Lookup(1687)).ToVector3(true),
        new Color(StringTable.Lookup(1740)).ToVector3(true),
        new Color(StringTable.Lookup(1619)).ToVector3(true),
        new Color(StringTable.Lookup(1614)).ToVector3(true),
        new Color(StringTable.Lookup(1655)).ToVector3(true),
        new Color(StringTable.Lookup(1937)).ToVector3(true),
        new Color(StringTable.Lookup(1933)).ToVector3(true),
        new Color(StringTable.Lookup(2003)).ToVector3(true),
        new Color(StringTable.Lookup(1878)).ToVector3(true),
        new Color(StringTable.Lookup(1870)).ToVector3(true),
        new Color(StringTable.Lookup(2212)).ToVector3(true),
        new Color(StringTable.Lookup(2241)).ToVector3(true),
        new Color(StringTable.Lookup(2297)).ToVector3(true),
        new Color(StringTable.Lookup(2275)).ToVector3(true),
        new Color(StringTable.Lookup(2059)).ToVector3(true),
        new Color(StringTable.Lookup(2110)).ToVector3(true),
        new Color(StringTable.Lookup(2095)).ToVector3(true),
        new Color(StringTable.Lookup(2134)).ToVector3(true),
        new Color(StringTable.Lookup(2148)).ToVector3(true),
    ];
    /// <summary>
    /// Index 3 of AllCluts, with eighteen entries and segments of 1/17 of the input range.
    /// </summary>
    public static Vector3[] clutHimalaya =
    [
        new Color(StringTable.Lookup(2465)).ToVector3(true),
        new Color(StringTable.Lookup(2527)).ToVector3(true),
        new Color(StringTable.Lookup(2496)).ToVector3(true),
        new Color(StringTable.Lookup(2725)).ToVector3(true),
        new Color(StringTable.Lookup(2772)).ToVector3(true),
        new Color(StringTable.Lookup(2793)).ToVector3(true),
        new Color(StringTable.Lookup(2575)).ToVector3(true),
        new Color(StringTable.Lookup(2642)).ToVector3(true),
        new Color(StringTable.Lookup(2975)).ToVector3(true),
        new Color(StringTable.Lookup(2955)).ToVector3(true),
        new Color(StringTable.Lookup(3005)).ToVector3(true),
        new Color(StringTable.Lookup(2989)).ToVector3(true),
        new Color(StringTable.Lookup(3022)).ToVector3(true),
        new Color(StringTable.Lookup(3049)).ToVector3(true),
        new Color(StringTable.Lookup(2816)).ToVector3(true),
        new Color(StringTable.Lookup(2860)).ToVector3(true),
        new Color(StringTable.Lookup(2883)).ToVector3(true),
        new Color(StringTable.Lookup(2914)).ToVector3(true),
    ];
    /// <summary>
    /// Index 4 of AllCluts, with twenty entries. Its last entry uses the same lookup key, 2914, as
    /// the last entry of clutHimalaya, so both tables end on the same colour at input 1.
    /// </summary>
    public static Vector3[] clutMontBlanc =
    [
        new Color(StringTable.Lookup(3202)).ToVector3(true),
        new Color(StringTable.Lookup(3100)).ToVector3(true),
        new Color(StringTable.Lookup(3158)).ToVector3(true),
        new Color(StringTable.Lookup(3499)).ToVector3(true),
        new Color(StringTable.Lookup(3525)).ToVector3(true),
        new Color(StringTable.Lookup(3575)).ToVector3(true),
        new Color(StringTable.Lookup(3379)).ToVector3(true),
        new Color(StringTable.Lookup(3366)).ToVector3(true),
        new Color(StringTable.Lookup(3410)).ToVector3(true),
        new Color(StringTable.Lookup(3402)).ToVector3(true),
        new Color(StringTable.Lookup(3394)).ToVector3(true),
        new Color(StringTable.Lookup(3450)).ToVector3(true),
        new Color(StringTable.Lookup(3442)).ToVector3(true),
        new Color(StringTable.Lookup(3434)).ToVector3(true),
        new Color(StringTable.Lookup(3426)).ToVector3(true),
        new Color(StringTable.Lookup(3738)).ToVector3(true),
        new Color(StringTable.Lookup(3730)).ToVector3(true),
        new Color(StringTable.Lookup(3722)).ToVector3(true),
        new Color(StringTable.Lookup(3714)).ToVector3(true),
        new Color(StringTable.Lookup(2914)).ToVector3(true),
    ];
    /// <summary>
    /// Index 5 of AllCluts, with twenty entries, so each segment covers 1/19 of the input range.
    /// </summary>
    public static Vector3[] clutTundra =
    [
        new Color(StringTable.Lookup(3770)).ToVector3(true),
        new Color(StringTable.Lookup(3762)).ToVector3(true),
        new Color(StringTable.Lookup(3754)).ToVector3(true),
        new Color(StringTable.Lookup(3746)).ToVector3(true),
        new Color(StringTable.Lookup(3802)).ToVector3(true),
        new Color(StringTable.Lookup(3794)).ToVector3(true),
        new Color(StringTable.Lookup(3788)).ToVector3(true),
        new Color(StringTable.Lookup(3809)).ToVector3(true),
        new Color(StringTable.Lookup(3586)).ToVector3(true),
        new Color(StringTable.Lookup(3667)).ToVector3(true),
        new Color(StringTable.Lookup(3703)).ToVector3(true),
        new Color(StringTable.Lookup(3986)).ToVector3(true),
        new Color(StringTable.Lookup(4018)).ToVector3(true),
        new Color(StringTable.Lookup(4056)).ToVector3(true),
        new Color(StringTable.Lookup(4037)).ToVector3(true),
        new Color(StringTable.Lookup(3866)).ToVector3(true),
        new Color(StringTable.Lookup(3896)).ToVector3(true),
        new Color(StringTable.Lookup(3884)).ToVector3(true),
        new Color(StringTable.Lookup(3924)).ToVector3(true),
        new Color(StringTable.Lookup(3962)).ToVector3(true),
    ];
    /// <summary>
    /// Index 6 of AllCluts, with sixteen entries.
    /// </summary>
    public static Vector3[] clutSichuan =
    [
        new Color(StringTable.Lookup(3949)).ToVector3(true),
        new Color(StringTable.Lookup(4230)).ToVector3(true),
        new Color(StringTable.Lookup(4265)).ToVector3(true),
        new Color(StringTable.Lookup(4307)).ToVector3(true),
        new Color(StringTable.Lookup(4299)).ToVector3(true),
        new Color(StringTable.Lookup(4104)).ToVector3(true),
        new Color(StringTable.Lookup(4196)).ToVector3(true),
        new Color(StringTable.Lookup(4493)).ToVector3(true),
        new Color(StringTable.Lookup(4598)).ToVector3(true),
        new Color(StringTable.Lookup(4404)).ToVector3(true),
        new Color(StringTable.Lookup(4469)).ToVector3(true),
        new Color(StringTable.Lookup(4821)).ToVector3(true),
        new Color(StringTable.Lookup(4834)).ToVector3(true),
        new Color(StringTable.Lookup(4650)).ToVector3(true),
        new Color(StringTable.Lookup(5002)).ToVector3(true),
        new Color(StringTable.Lookup(5108)).ToVector3(true),
    ];
    /// <summary>
    /// Index 7 of AllCluts, with eighteen entries.
    /// </summary>
    public static Vector3[] clutEmberSky =
    [
        new Color(StringTable.Lookup(4925)).ToVector3(true),
        new Color(StringTable.Lookup(5271)).ToVector3(true),
        new Color(StringTable.Lookup(5354)).ToVector3(true),
        new Color(StringTable.Lookup(5175)).ToVector3(true),
        new Color(StringTable.Lookup(5534)).ToVector3(true),
        new Color(StringTable.Lookup(5594)).ToVector3(true),
        new Color(StringTable.Lookup(5379)).ToVector3(true),
        new Color(StringTable.Lookup(5491)).ToVector3(true),
        new Color(StringTable.Lookup(5797)).ToVector3(true),
        new Color(StringTable.Lookup(5874)).ToVector3(true),
        new Color(StringTable.Lookup(5668)).ToVector3(true),
        new Color(StringTable.Lookup(5740)).ToVector3(true),
        new Color(StringTable.Lookup(6110)).ToVector3(true),
        new Color(StringTable.Lookup(5891)).ToVector3(true),
        new Color(StringTable.Lookup(5990)).ToVector3(true),
        new Color(StringTable.Lookup(6323)).ToVector3(true),
        new Color(StringTable.Lookup(6174)).ToVector3(true),
        new Color(StringTable.Lookup(6224)).ToVector3(true),
    ];
    /// <summary>
    /// Index 8 of AllCluts, with eighteen entries.
    /// </summary>
    public static Vector3[] clutRosevale =
    [
        new Color(StringTable.Lookup(6571)).ToVector3(true),
        new Color(StringTable.Lookup(6402)).ToVector3(true),
        new Color(StringTable.Lookup(6803)).ToVector3(true),
        new Color(StringTable.Lookup(6866)).ToVector3(true),
        new Color(StringTable.Lookup(6670)).ToVector3(true),
        new Color(StringTable.Lookup(6766)).ToVector3(true),
        new Color(StringTable.Lookup(7134)).ToVector3(true),
        new Color(StringTable.Lookup(6975)).ToVector3(true),
        new Color(StringTable.Lookup(7033)).ToVector3(true),
        new Color(StringTable.Lookup(7383)).ToVector3(true),
        new Color(StringTable.Lookup(7207)).ToVector3(true),
        new Color(StringTable.Lookup(7568)).ToVector3(true),
        new Color(StringTable.Lookup(7651)).ToVector3(true),
        new Color(StringTable.Lookup(7459)).ToVector3(true),
        new Color(StringTable.Lookup(7857)).ToVector3(true),
        new Color(StringTable.Lookup(7906)).ToVector3(true),
        new Color(StringTable.Lookup(7764)).ToVector3(true),
        new Color(StringTable.Lookup(7787)).ToVector3(true),
    ];
    /// <summary>
    /// Index 9 of AllCluts, with seventeen entries, giving segments of exactly 1/16 = 0.0625. An
    /// input of 0.125 therefore lands exactly on the third entry.
    /// </summary>
    public static Vector3[] clutAutumnRidge =
    [
        new Color(StringTable.Lookup(8105)).ToVector3(true),
        new Color(StringTable.Lookup(7994)).ToVector3(true),
        new Color(StringTable.Lookup(8055)).ToVector3(true),
        new Color(StringTable.Lookup(57554)).ToVector3(true),
        new Color(StringTable.Lookup(57355)).ToVector3(true),
        new Color(StringTable.Lookup(57452)).ToVector3(true),
        new Color(StringTable.Lookup(57780)).ToVector3(true),
        new Color(StringTable.Lookup(57852)).ToVector3(true),
        new Color(StringTable.Lookup(57688)).ToVector3(true),
        new Color(StringTable.Lookup(57669)).ToVector3(true),
        new Color(StringTable.Lookup(57697)).ToVector3(true),
        new Color(StringTable.Lookup(58024)).ToVector3(true),
        new Color(StringTable.Lookup(58106)).ToVector3(true),
        new Color(StringTable.Lookup(57907)).ToVector3(true),
        new Color(StringTable.Lookup(57925)).ToVector3(true),
        new Color(StringTable.Lookup(58335)).ToVector3(true),
        new Color(StringTable.Lookup(58129)).ToVector3(true),
    ];
    /// <summary>
    /// Index 10 of AllCluts, with seventeen entries.
    /// </summary>
    public static Vector3[] clutVerdigris =
    [
        new Color(StringTable.Lookup(58236)).ToVector3(true),
        new Color(StringTable.Lookup(58577)).ToVector3(true),
        new Color(StringTable.Lookup(58371)).ToVector3(true),
        new Color(StringTable.Lookup(58436)).ToVector3(true),
        new Color(StringTable.Lookup(58754)).ToVector3(true),
        new Color(StringTable.Lookup(58625)).ToVector3(true),
        new Color(StringTable.Lookup(58707)).ToVector3(true),
        new Color(StringTable.Lookup(59100)).ToVector3(true),
        new Color(StringTable.Lookup(58939)).ToVector3(true),
        new Color(StringTable.Lookup(58994)).ToVector3(true),
        new Color(StringTable.Lookup(59161)).ToVector3(true),
        new Color(StringTable.Lookup(59213)).ToVector3(true),
        new Color(StringTable.Lookup(59555)).ToVector3(true),
        new Color(StringTable.Lookup(59407)).ToVector3(true),
        new Color(StringTable.Lookup(59475)).ToVector3(true),
        new Color(StringTable.Lookup(59836)).ToVector3(true),
        new Color(StringTable.Lookup(59886)).ToVector3(true),
    ];
    /// <summary>
    /// Index 11 of AllCluts, with twenty-one entries, so each segment spans 0.05 of the input
    /// range.
    /// </summary>
    public static Vector3[] clutDuskstone =
    [
        new Color(StringTable.Lookup(59734)).ToVector3(true),
        new Color(StringTable.Lookup(60110)).ToVector3(true),
        new Color(StringTable.Lookup(59931)).ToVector3(true),
        new Color(StringTable.Lookup(60022)).ToVector3(true),
        new Color(StringTable.Lookup(60405)).ToVector3(true),
        new Color(StringTable.Lookup(60221)).ToVector3(true),
        new Color(StringTable.Lookup(60564)).ToVector3(true),
        new Color(StringTable.Lookup(60577)).ToVector3(true),
        new Color(StringTable.Lookup(60469)).ToVector3(true),
        new Color(StringTable.Lookup(60801)).ToVector3(true),
        new Color(StringTable.Lookup(60875)).ToVector3(true),
        new Color(StringTable.Lookup(60745)).ToVector3(true),
        new Color(StringTable.Lookup(60774)).ToVector3(true),
        new Color(StringTable.Lookup(61128)).ToVector3(true),
        new Color(StringTable.Lookup(60986)).ToVector3(true),
        new Color(StringTable.Lookup(61015)).ToVector3(true),
        new Color(StringTable.Lookup(61369)).ToVector3(true),
        new Color(StringTable.Lookup(61419)).ToVector3(true),
        new Color(StringTable.Lookup(61240)).ToVector3(true),
        new Color(StringTable.Lookup(61290)).ToVector3(true),
        new Color(StringTable.Lookup(61660)).ToVector3(true),
    ];
    /// <summary>
    /// Index 12 of AllCluts, with twenty-one entries.
    /// </summary>
    public static Vector3[] clutSagebrush =
    [
        new Color(StringTable.Lookup(61673)).ToVector3(true),
        new Color(StringTable.Lookup(61552)).ToVector3(true),
        new Color(StringTable.Lookup(61858)).ToVector3(true),
        new Color(StringTable.Lookup(61716)).ToVector3(true),
        new Color(StringTable.Lookup(61766)).ToVector3(true),
        new Color(StringTable.Lookup(62099)).ToVector3(true),
        new Color(StringTable.Lookup(62149)).ToVector3(true),
        new Color(StringTable.Lookup(62007)).ToVector3(true),
        new Color(StringTable.Lookup(62361)).ToVector3(true),
        new Color(StringTable.Lookup(62390)).ToVector3(true),
        new Color(StringTable.Lookup(62232)).ToVector3(true),
        new Color(StringTable.Lookup(62282)).ToVector3(true),
        new Color(StringTable.Lookup(62652)).ToVector3(true),
        new Color(StringTable.Lookup(62665)).ToVector3(true),
        new Color(StringTable.Lookup(62523)).ToVector3(true),
        new Color(StringTable.Lookup(62573)).ToVector3(true),
        new Color(StringTable.Lookup(62943)).ToVector3(true),
        new Color(StringTable.Lookup(62956)).ToVector3(true),
        new Color(StringTable.Lookup(62814)).ToVector3(true),
        new Color(StringTable.Lookup(63104)).ToVector3(true),
        new Color(StringTable.Lookup(63218)).ToVector3(true),
    ];
    /// <summary>
    /// Index 13 of AllCluts, with seventeen entries.
    /// </summary>
    public static Vector3[] clutIberia =
    [
        new Color(StringTable.Lookup(62991)).ToVector3(true),
        new Color(StringTable.Lookup(63382)).ToVector3(true),
        new Color(StringTable.Lookup(63480)).ToVector3(true),
        new Color(StringTable.Lookup(63274)).ToVector3(true),
        new Color(StringTable.Lookup(63644)).ToVector3(true),
        new Color(StringTable.Lookup(63694)).ToVector3(true),
        new Color(StringTable.Lookup(63536)).ToVector3(true),
        new Color(StringTable.Lookup(63586)).ToVector3(true),
        new Color(StringTable.Lookup(63956)).ToVector3(true),
        new Color(StringTable.Lookup(63750)).ToVector3(true),
        new Color(StringTable.Lookup(63848)).ToVector3(true),
        new Color(StringTable.Lookup(64218)).ToVector3(true),
        new Color(StringTable.Lookup(64247)).ToVector3(true),
        new Color(StringTable.Lookup(64089)).ToVector3(true),
        new Color(StringTable.Lookup(64395)).ToVector3(true),
        new Color(StringTable.Lookup(64509)).ToVector3(true),
        new Color(StringTable.Lookup(64303)).ToVector3(true),
    ];
    /// <summary>
    /// Index 14 of AllCluts, with seventeen entries.
    /// </summary>
    public static Vector3[] clutFrontier =
    [
        new Color(StringTable.Lookup(64380)).ToVector3(true),
        new Color(StringTable.Lookup(64707)).ToVector3(true),
        new Color(StringTable.Lookup(64565)).ToVector3(true),
        new Color(StringTable.Lookup(64615)).ToVector3(true),
        new Color(StringTable.Lookup(64969)).ToVector3(true),
        new Color(StringTable.Lookup(64998)).ToVector3(true),
        new Color(StringTable.Lookup(64840)).ToVector3(true),
        new Color(StringTable.Lookup(65210)).ToVector3(true),
        new Color(StringTable.Lookup(65260)).ToVector3(true),
        new Color(StringTable.Lookup(65118)).ToVector3(true),
        new Color(StringTable.Lookup(65131)).ToVector3(true),
        new Color(StringTable.Lookup(65501)).ToVector3(true),
        new Color(StringTable.Lookup(65295)).ToVector3(true),
        new Color(StringTable.Lookup(65393)).ToVector3(true),
        new Color(StringTable.Lookup(49315)).ToVector3(true),
        new Color(StringTable.Lookup(49392)).ToVector3(true),
        new Color(StringTable.Lookup(49186)).ToVector3(true),
    ];
    /// <summary>
    /// Index 15 of AllCluts, with seventeen entries.
    /// </summary>
    public static Vector3[] clutBoreal =
    [
        new Color(StringTable.Lookup(49556)).ToVector3(true),
        new Color(StringTable.Lookup(49456)).ToVector3(true),
        new Color(StringTable.Lookup(49485)).ToVector3(true),
        new Color(StringTable.Lookup(49855)).ToVector3(true),
        new Color(StringTable.Lookup(49889)).ToVector3(true),
        new Color(StringTable.Lookup(49747)).ToVector3(true),
        new Color(StringTable.Lookup(50053)).ToVector3(true),
        new Color(StringTable.Lookup(50130)).ToVector3(true),
        new Color(StringTable.Lookup(49924)).ToVector3(true),
        new Color(StringTable.Lookup(50038)).ToVector3(true),
        new Color(StringTable.Lookup(50392)).ToVector3(true),
        new Color(StringTable.Lookup(50186)).ToVector3(true),
        new Color(StringTable.Lookup(50300)).ToVector3(true),
        new Color(StringTable.Lookup(50569)).ToVector3(true),
        new Color(StringTable.Lookup(50683)).ToVector3(true),
        new Color(StringTable.Lookup(50477)).ToVector3(true),
        new Color(StringTable.Lookup(50847)).ToVector3(true),
    ];
    /// <summary>
    /// Index 16 of AllCluts, with fifteen entries, so each segment covers 1/14 of the input range.
    /// </summary>
    public static Vector3[] clutCopperTeal =
    [
        new Color(StringTable.Lookup(50881)).ToVector3(true),
        new Color(StringTable.Lookup(50760)).ToVector3(true),
        new Color(StringTable.Lookup(51130)).ToVector3(true),
        new Color(StringTable.Lookup(51180)).ToVector3(true),
        new Color(StringTable.Lookup(51038)).ToVector3(true),
        new Color(StringTable.Lookup(51051)).ToVector3(true),
        new Color(StringTable.Lookup(51421)).ToVector3(true),
        new Color(StringTable.Lookup(51215)).ToVector3(true),
        new Color(StringTable.Lookup(51313)).ToVector3(true),
        new Color(StringTable.Lookup(51619)).ToVector3(true),
        new Color(StringTable.Lookup(51477)).ToVector3(true),
        new Color(StringTable.Lookup(51490)).ToVector3(true),
        new Color(StringTable.Lookup(51881)).ToVector3(true),
        new Color(StringTable.Lookup(51739)).ToVector3(true),
        new Color(StringTable.Lookup(51789)).ToVector3(true),
    ];
    /// <summary>
    /// Index 17 of AllCluts, with sixteen entries.
    /// </summary>
    public static Vector3[] clutPrairie =
    [
        new Color(StringTable.Lookup(52159)).ToVector3(true),
        new Color(StringTable.Lookup(51974)).ToVector3(true),
        new Color(StringTable.Lookup(52072)).ToVector3(true),
        new Color(StringTable.Lookup(52442)).ToVector3(true),
        new Color(StringTable.Lookup(52236)).ToVector3(true),
        new Color(StringTable.Lookup(52350)).ToVector3(true),
        new Color(StringTable.Lookup(52640)).ToVector3(true),
        new Color(StringTable.Lookup(52498)).ToVector3(true),
        new Color(StringTable.Lookup(52548)).ToVector3(true),
        new Color(StringTable.Lookup(52881)).ToVector3(true),
        new Color(StringTable.Lookup(52931)).ToVector3(true),
        new Color(StringTable.Lookup(52789)).ToVector3(true),
        new Color(StringTable.Lookup(52839)).ToVector3(true),
        new Color(StringTable.Lookup(53193)).ToVector3(true),
        new Color(StringTable.Lookup(53051)).ToVector3(true),
        new Color(StringTable.Lookup(53101)).ToVector3(true),
    ];
    /// <summary>
    /// Index 18 of AllCluts, with fifteen entries.
    /// </summary>
    public static Vector3[] clutEucalyptus =
    [
        new Color(StringTable.Lookup(53471)).ToVector3(true),
        new Color(StringTable.Lookup(53286)).ToVector3(true),
        new Color(StringTable.Lookup(53640)).ToVector3(true),
        new Color(StringTable.Lookup(53754)).ToVector3(true),
        new Color(StringTable.Lookup(53548)).ToVector3(true),
        new Color(StringTable.Lookup(53918)).ToVector3(true),
        new Color(StringTable.Lookup(53931)).ToVector3(true),
        new Color(StringTable.Lookup(53789)).ToVector3(true),
        new Color(StringTable.Lookup(53839)).ToVector3(true),
        new Color(StringTable.Lookup(54193)).ToVector3(true),
        new Color(StringTable.Lookup(54243)).ToVector3(true),
        new Color(StringTable.Lookup(54101)).ToVector3(true),
        new Color(StringTable.Lookup(54407)).ToVector3(true),
        new Color(StringTable.Lookup(54505)).ToVector3(true),
        new Color(StringTable.Lookup(54278)).ToVector3(true),
    ];
    /// <summary>
    /// Index 19 of AllCluts, with sixteen entries.
    /// </summary>
    public static Vector3[] clutLilacStone =
    [
        new Color(StringTable.Lookup(54376)).ToVector3(true),
        new Color(StringTable.Lookup(54548)).ToVector3(true),
        new Color(StringTable.Lookup(54598)).ToVector3(true),
        new Color(StringTable.Lookup(54952)).ToVector3(true),
        new Color(StringTable.Lookup(54810)).ToVector3(true),
        new Color(StringTable.Lookup(54860)).ToVector3(true),
        new Color(StringTable.Lookup(55230)).ToVector3(true),
        new Color(StringTable.Lookup(55264)).ToVector3(true),
        new Color(StringTable.Lookup(55101)).ToVector3(true),
        new Color(StringTable.Lookup(55151)).ToVector3(true),
        new Color(StringTable.Lookup(55505)).ToVector3(true),
        new Color(StringTable.Lookup(55299)).ToVector3(true),
        new Color(StringTable.Lookup(55413)).ToVector3(true),
        new Color(StringTable.Lookup(55719)).ToVector3(true),
        new Color(StringTable.Lookup(55561)).ToVector3(true),
        new Color(StringTable.Lookup(55675)).ToVector3(true),
    ];
    /// <summary>
    /// Index 20 of AllCluts, with sixteen entries.
    /// </summary>
    public static Vector3[] clutRustSage =
    [
        new Color(StringTable.Lookup(55944)).ToVector3(true),
        new Color(StringTable.Lookup(55860)).ToVector3(true),
        new Color(StringTable.Lookup(55910)).ToVector3(true),
        new Color(StringTable.Lookup(56264)).ToVector3(true),
        new Color(StringTable.Lookup(56122)).ToVector3(true),
        new Color(StringTable.Lookup(56172)).ToVector3(true),
        new Color(StringTable.Lookup(56542)).ToVector3(true),
        new Color(StringTable.Lookup(56320)).ToVector3(true),
        new Color(StringTable.Lookup(56434)).ToVector3(true),
        new Color(StringTable.Lookup(56740)).ToVector3(true),
        new Color(StringTable.Lookup(56598)).ToVector3(true),
        new Color(StringTable.Lookup(56696)).ToVector3(true),
        new Color(StringTable.Lookup(57002)).ToVector3(true),
        new Color(StringTable.Lookup(57031)).ToVector3(true),
        new Color(StringTable.Lookup(56873)).ToVector3(true),
        new Color(StringTable.Lookup(57243)).ToVector3(true),
    ];
    /// <summary>
    /// The last preset, at index 21 of AllCluts, with fifteen entries.
    /// </summary>
    public static Vector3[] clutDustveil =
    [
        new Color(StringTable.Lookup(57293)).ToVector3(true),
        new Color(StringTable.Lookup(57172)).ToVector3(true),
        new Color(StringTable.Lookup(41094)).ToVector3(true),
        new Color(StringTable.Lookup(41192)).ToVector3(true),
        new Color(StringTable.Lookup(41050)).ToVector3(true),
        new Color(StringTable.Lookup(41079)).ToVector3(true),
        new Color(StringTable.Lookup(41433)).ToVector3(true),
        new Color(StringTable.Lookup(41227)).ToVector3(true),
        new Color(StringTable.Lookup(41304)).ToVector3(true),
        new Color(StringTable.Lookup(41610)).ToVector3(true),
        new Color(StringTable.Lookup(41724)).ToVector3(true),
        new Color(StringTable.Lookup(41481)).ToVector3(true),
        new Color(StringTable.Lookup(41595)).ToVector3(true),
        new Color(StringTable.Lookup(41864)).ToVector3(true),
        new Color(StringTable.Lookup(41893)).ToVector3(true),
    ];
    /// <summary>
    /// Static field initializers run in textual order, so this list is built after every preset
    /// above it exists. Moving it higher would store nulls. The list holds references to the same
    /// arrays, so an index here and the named field reach one shared table. Inserting or reordering
    /// entries shifts the index of every later preset.
    /// </summary>
    public static List<Vector3[]> AllCluts =
    [
        clutGlobal,
        clutDesert,
        clutArid,
        clutHimalaya,
        clutMontBlanc,
        clutTundra,
        clutSichuan,
        clutEmberSky,
        clutRosevale,
        clutAutumnRidge,
        clutVerdigris,
        clutDuskstone,
        clutSagebrush,
        clutIberia,
        clutFrontier,
        clutBoreal,
        clutCopperTeal,
        clutPrairie,
        clutEucalyptus,
        clutLilacStone,
        clutRustSage,
        clutDustveil,
    ];

    // The names the nodes use for the colour ramp.
    internal static Map Colorize(Map map, Color[] colors) => ApplyColorRamp(map, colors);

    internal static Map Cluster(Map map, Color[] colors) => ApplyColorRamp(map, colors);

    internal static Map Cluster(Map map, Vector3[] colors) => ApplyColorRamp(map, colors.Select(c => new Color(c.X, c.Y, c.Z)).ToArray());

    internal static Map Execute(Map map, params Color[] colors) => ApplyColorRamp(map, colors);

    internal static Map ApplyClusterGradient(Map map, Float4[] gradientData) => ApplyGradient(map, gradientData);

    // The name the editor uses for the palette lookup of its gradient previews.
    internal static Map MapCluts(Map map, Vector3[] palette) => ApplyPaletteMap(map, palette);

    /// <summary>
    /// Places the given colours at evenly spaced positions from 0 to 1 and delegates the per-pixel
    /// work to ApplyGradient. Callers therefore only supply colours, never positions.
    /// </summary>
    internal static Map ApplyColorRamp(Map map, Color[] colors)
    {
        // The spacing below depends on the count, so adding one colour moves every other stop.
        int count = colors.Length;
        var stops = new Float4[count];
        for (int i = 0; i < count; i += 1)
        {
            // Spreads the stops evenly. Five colours get positions 0, 0.25, 0.5, 0.75 and 1. A
            // single colour gets position 0, which avoids dividing by zero when count - 1 is 0.
            float position = count > 1 ? (float) i / (count - 1) : 0f;
            stops[i] = colors[i].ToFloat4(position);
        }
        // ApplyGradient keys every spline on each stop's W, so the position given to ToFloat4 is
        // what orders these stops there.
        return ApplyGradient(map, stops);
    }
    /// <summary>
    /// Maps each pixel through three per-channel curves. Each curve passes through the stops' X, Y
    /// or Z values at their W positions, so stops may be spaced unevenly and listed in any order.
    /// </summary>
    internal static Map ApplyGradient(Map map, Float4[] GradientData)
    {
        // One spline per output channel, so this count must match the three channels of the result
        // Map created below.
        int splineCount = 3;
        var splines = new List<DalsaTec.Gaea.Engine.Processing._1D.Spline.Polyline1DIrregular>(splineCount);
        // SetCount sizes the list to three null slots without adding items one by one. AsSpan then
        // lets the slots be assigned directly.
        CollectionsMarshal.SetCount(splines, splineCount);
        var splineSpan = CollectionsMarshal.AsSpan(splines);
        // All three channels use the same interpolation method, so the curve for R, G and B
        // follows one rule between the same W positions.
        splineSpan[0] = new DalsaTec.Gaea.Engine.Processing._1D.Spline.Polyline1DIrregular(DalsaTec.Gaea.Engine.Processing._1D.Spline.PolylineInterpolationMethod.MonotoneCubic);
        splineSpan[1] = new DalsaTec.Gaea.Engine.Processing._1D.Spline.Polyline1DIrregular(DalsaTec.Gaea.Engine.Processing._1D.Spline.PolylineInterpolationMethod.MonotoneCubic);
        splineSpan[2] = new DalsaTec.Gaea.Engine.Processing._1D.Spline.Polyline1DIrregular(DalsaTec.Gaea.Engine.Processing._1D.Spline.PolylineInterpolationMethod.MonotoneCubic);
        // RebuildFromUnsortedData takes W as the position and X as the value. Because the input
        // need not be sorted, the stop array can be passed as given.
        splines[0].RebuildFromUnsortedData(GradientData, item => item.W, item => item.X);
        splines[1].RebuildFromUnsortedData(GradientData, item => item.W, item => item.Y);
        splines[2].RebuildFromUnsortedData(GradientData, item => item.W, item => item.Z);
        // Sized like the source, with three channels to match the three splines.
        Map result = new Map(map.Resolution, 3);
        // ctx.sChannel selects the spline for the channel being written, and v is the source value
        // at that pixel. Each output channel is therefore the matching curve evaluated at the
        // input value.
        result.Process(map, (v, ctx) => splines[ctx.sChannel].Interpolate(v));
        return result;
    }
    /// <summary>
    /// Colours each pixel by linear blending between neighbouring palette entries, which are spread
    /// evenly over 0..1. The palette needs at least one entry, because palette[0] is always read
    /// for inputs at or below 0.
    /// </summary>
    internal static Map ApplyPaletteMap(Map map, Vector3[] palette)
    {
        // The number of blend segments. For a nine-entry palette it is 8, so each segment covers
        // 0.125 of the input range.
        int lastIndex = palette.Length - 1;
        int width = map.Resolution.X;
        Map output = new Map(map.Resolution, 3);
        // Each iteration handles one row and writes only that row's output pixels, so rows share
        // no written state.
        Parallel.For(0, map.Resolution.Y, y =>
        {
            for (int x = 0; x < width; x++)
            {
                // Clamping keeps out-of-range inputs on the first or last entry instead of
                // indexing past the array. With lastIndex 4 and an input of 0.3, t is 1.2.
                float t = System.Math.Clamp(map[x, y], 0f, 1f) * lastIndex;
                // Truncation gives the lower entry. Since t is never negative here, this acts as a
                // floor, giving 1 for t = 1.2.
                int i = (int) t;
                // At an input of 1, t equals lastIndex, and this keeps j on the last entry rather
                // than one past it.
                int j = System.Math.Min(i + 1, lastIndex);
                // The blend weight toward the upper entry: 0.2 for t = 1.2. At an input of 1, f is
                // 0, so the last entry is returned exactly.
                float f = t - i;
                Vector3 v1 = palette[i];
                Vector3 v2 = palette[j];
                // Linear interpolation, so 0.8 of palette[1] plus 0.2 of palette[2] for the
                // example above. With a one-entry palette, i = j = 0 and every pixel takes that
                // colour.
                Vector3 result = v1 + (v2 - v1) * f;
                // Output channels are written in X, Y, Z order as R, G, B, the same order
                // ApplyGradient uses for its splines.
                output.R[x, y] = result.X;
                output.G[x, y] = result.Y;
                output.B[x, y] = result.Z;
            }
        });
        return output;
    }
}
