/*
 * Declares a flat set of internal types with no methods and no instance state, so nothing here
 * runs except field initializers. Most are sealed classes that each expose one or two static
 * readonly instances of their own type, created when the runtime first initializes that type. Nine
 * sealed classes instead hold one mutable static field named D. These are a float array, a byte
 * array, a LayerBase, a DynamicMethod, an object, a BitmapSource, a MagickImage, an XCF and a
 * Dictionary keyed by StackFrame. Each starts at its default value and is shared by every caller
 * in the process. Seven delegate types and four enums sit alongside them, and their behaviour is
 * only what the language gives them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Windows.Media.Imaging;
using Gaea.Engine.Core.Layer;
using ImageMagick;

namespace A {

  /// <summary>
  /// Both fields hold separate instances, so POB.cvn == POB.cvo is false. POB overrides neither
  /// Equals nor the == operator, so every comparison falls back to reference identity.
  /// </summary>
  internal sealed class POB {
    /// <summary>
    /// Set by the type initializer. With no static constructor, the runtime may run that
    /// initializer at any point before the first static field access. It runs it at most once, even
    /// when several threads touch the type together.
    /// </summary>
    internal static readonly POB cvn = new POB();

    /// <summary>
    /// protected internal means protected or internal. Since POB is sealed, no derived class can
    /// exist, so this field reaches exactly the same code as the internal field above it.
    /// </summary>
    protected internal static readonly POB cvo = new POB();
  }

  /// <summary>
  /// Field initializers run in textual order, so cvp is allocated before cvq. Only the implicit
  /// empty constructor runs behind them, so that order has no visible effect.
  /// </summary>
  internal sealed class POU {
    protected internal static readonly POU cvp = new POU();

    internal static readonly POU cvq = new POU();
  }

  /// <summary>
  /// No constructor is declared, so C# supplies a public parameterless one. Code in the assembly
  /// can create further PPU objects, and cvr is one instance among any that exist.
  /// </summary>
  internal sealed class PPU {
    /// <summary>
    /// readonly stops reassignment once the type initializer finishes. PPU has no fields, so the
    /// object it points to has nothing that could change either.
    /// </summary>
    internal static readonly PPU cvr = new PPU();
  }

  internal sealed class PQB {
    /// <summary>
    /// Being static, this reference is a garbage collector root, so the PQB object stays alive for
    /// as long as the type is loaded.
    /// </summary>
    protected internal static readonly PQB cvs = new PQB();
  }

  /// <summary>
  /// The class is sealed, so the runtime type of cvt is exactly PQU. A test such as x is PQU can
  /// match only objects created from this class.
  /// </summary>
  internal sealed class PQU {
    internal static readonly PQU cvt = new PQU();
  }

  internal sealed class PRB {
    internal static readonly PRB cvu = new PRB();
  }

  /// <summary>
  /// A PRU carries no data, so cvv and cvw can be told apart only by reference, for example with
  /// ReferenceEquals.
  /// </summary>
  internal sealed class PRU {
    internal static readonly PRU cvv = new PRU();

    protected internal static readonly PRU cvw = new PRU();
  }

  internal sealed class PSU {
    protected internal static readonly PSU cvx = new PSU();
  }

  internal sealed class PTU {
    internal static readonly PTU cvy = new PTU();
  }

  internal sealed class PUB {
    internal static readonly PUB cvz = new PUB();
  }

  internal sealed class PUU {
    protected internal static readonly PUU cwa = new PUU();

    internal static readonly PUU cwb = new PUU();
  }

  /// <summary>
  /// Same one-instance pattern, but the field is named D. QVB, RVB, SQB, TQB, UVB, VVB, WQB, XVB,
  /// YVB and ZVB repeat it exactly.
  /// </summary>
  internal sealed class PVB {
    internal static readonly PVB D = new PVB();
  }

  internal sealed class PVU {
    internal static readonly PVU cwc = new PVU();
  }

  internal sealed class PWU {
    internal static readonly PWU cwd = new PWU();
  }

  internal sealed class PXU {
    internal static readonly PXU cwe = new PXU();
  }

  /// <summary>
  /// The default GetHashCode is identity based and stable for an object's lifetime. So cwf and cwg
  /// each hash the same way on every call and keep their place as dictionary keys.
  /// </summary>
  internal sealed class PYB {
    protected internal static readonly PYB cwf = new PYB();

    internal static readonly PYB cwg = new PYB();
  }

  internal sealed class PZU {
    internal static readonly PZU cwh = new PZU();
  }

  internal sealed class QAU {
    internal static readonly QAU cwi = new QAU();
  }

  internal sealed class QBB {
    protected internal static readonly QBB cwj = new QBB();
  }

  /// <summary>
  /// Creating each instance runs only Object's constructor, so this initializer can fail only if
  /// allocation fails. That failure would surface as a TypeInitializationException on every later
  /// access to QBU.
  /// </summary>
  internal sealed class QBU {
    protected internal static readonly QBU cwk = new QBU();

    internal static readonly QBU cwl = new QBU();
  }

  internal sealed class QCU {
    internal static readonly QCU cwm = new QCU();
  }

  internal sealed class QDB {
    internal static readonly QDB cwn = new QDB();
  }

  /// <summary>
  /// Matches the (sender, args) shape .NET uses for events, with a JDU as the argument, so it can
  /// type an event. Invoking a multicast instance calls every handler in the order they were added.
  /// If one handler throws, the remaining ones are skipped and the exception reaches the code that
  /// raised it.
  /// </summary>
  internal delegate void QDU(object sender, JDU e);

  internal sealed class QEU {
    internal static readonly QEU cwo = new QEU();
  }

  internal sealed class QFB {
    internal static readonly QFB cwp = new QFB();
  }

  internal sealed class QFU {
    internal static readonly QFU cwq = new QFU();
  }

  internal sealed class QGU {
    internal static readonly QGU cwr = new QGU();
  }

  internal sealed class QHU {
    internal static readonly QHU cws = new QHU();
  }

  internal sealed class QIU {
    protected internal static readonly QIU cwt = new QIU();
  }

  internal sealed class QJB {
    protected internal static readonly QJB cwu = new QJB();
  }

  internal sealed class QJU {
    internal static readonly QJU cwv = new QJU();
  }

  internal sealed class QKU {
    protected internal static readonly QKU cww = new QKU();
  }

  internal sealed class QLU {
    protected internal static readonly QLU cwx = new QLU();
  }

  internal sealed class QMU {
    internal static readonly QMU cwy = new QMU();
  }

  internal sealed class QNB {
    protected internal static readonly QNB cwz = new QNB();
  }

  internal sealed class QNU {
    internal static readonly QNU cxa = new QNU();
  }

  internal sealed class QOB {
    internal static readonly QOB cxb = new QOB();
  }
  
  internal sealed class QOU {
    protected internal static readonly QOU cxc = new QOU();
  }

  internal sealed class QPU {
    protected internal static readonly QPU cxd = new QPU();
  }

  internal sealed class QQB {
    protected internal static readonly QQB cxe = new QQB();
  }

  internal sealed class QQU {
    internal static readonly QQU cxf = new QQU();
  }

  internal sealed class QRB {
    internal static readonly QRB cxg = new QRB();
  }

  internal sealed class QRU {
    internal static readonly QRU cxh = new QRU();
  }

  internal sealed class QSU {
    protected internal static readonly QSU cxi = new QSU();
  }

  internal sealed class QTU {
    internal static readonly QTU cxj = new QTU();
  }

  internal sealed class QUB {
    internal static readonly QUB cxk = new QUB();
  }

  /// <summary>
  /// Both instances are created by one type initializer. Reading either field forces that
  /// initializer to complete, so the other field is set as well by then.
  /// </summary>
  internal sealed class QUU {
    internal static readonly QUU cxl = new QUU();

    protected internal static readonly QUU cxm = new QUU();
  }

  internal sealed class QVB {
    internal static readonly QVB D = new QVB();
  }

  internal sealed class QVU {
    internal static readonly QVU cxn = new QVU();
  }

  internal sealed class QWU {
    internal static readonly QWU cxo = new QWU();
  }

  internal sealed class QXU {
    protected internal static readonly QXU cxp = new QXU();
  }

  internal sealed class QYB {
    protected internal static readonly QYB cxq = new QYB();
  }

  /// <summary>
  /// The internal field comes first and the protected internal one second. Their order decides only
  /// which object is allocated first, since the sealed class makes the two accessibilities reach
  /// the same code.
  /// </summary>
  internal sealed class QZU {
    internal static readonly QZU cxr = new QZU();

    protected internal static readonly QZU cxs = new QZU();
  }

  internal sealed class RAU {
    internal static readonly RAU cxt = new RAU();
  }

  internal sealed class RBB {
    protected internal static readonly RBB cxu = new RBB();
  }

  internal sealed class RBU {
    protected internal static readonly RBU cxv = new RBU();
  }

  internal sealed class RCU {
    internal static readonly RCU cxw = new RCU();
  }

  internal sealed class RDB {
    internal static readonly RDB cxx = new RDB();
  }

  /// <summary>
  /// Same sender/args shape as QDU, but carrying an NDU. An event declared with this type is null
  /// until its first subscriber, so raising it directly with no subscribers throws a
  /// NullReferenceException. Calling it through ?.Invoke skips the call instead.
  /// </summary>
  internal delegate void RDU(object sender, NDU e);

  internal sealed class REU {
    internal static readonly REU cxy = new REU();
  }

  internal sealed class RFB {
    internal static readonly RFB cxz = new RFB();
  }

  internal sealed class RFU {
    internal static readonly RFU cya = new RFU();
  }

  internal sealed class RGU {
    protected internal static readonly RGU cyb = new RGU();
  }

  internal sealed class RHU {
    internal static readonly RHU cyc = new RHU();
  }

  internal sealed class RIU {
    protected internal static readonly RIU cyd = new RIU();

    internal static readonly RIU cye = new RIU();
  }

  internal sealed class RJB {
    protected internal static readonly RJB cyf = new RJB();
  }

  internal sealed class RJU {
    internal static readonly RJU cyg = new RJU();
  }

  internal sealed class RKU {
    protected internal static readonly RKU cyh = new RKU();
  }

  internal sealed class RLU {
    internal static readonly RLU cyi = new RLU();
  }

  internal sealed class RMU {
    internal static readonly RMU cyj = new RMU();
  }

  internal sealed class RNB {
    internal static readonly RNB cyk = new RNB();
  }

  internal sealed class RNU {
    protected internal static readonly RNU cyl = new RNU();
  }

  internal sealed class ROB {
    internal static readonly ROB cym = new ROB();
  }

  internal sealed class ROU {
    internal static readonly ROU cyn = new ROU();
  }

  internal sealed class RPU {
    internal static readonly RPU cyo = new RPU();
  }

  internal sealed class RQB {
    internal static readonly RQB cyp = new RQB();
  }

  internal sealed class RQU {
    internal static readonly RQU cyq = new RQU();
  }

  internal sealed class RRB {
    internal static readonly RRB cyr = new RRB();
  }

  internal sealed class RRU {
    internal static readonly RRU cys = new RRU();
  }

  internal sealed class RSU {
    internal static readonly RSU cyt = new RSU();
  }
  
  internal sealed class RTU {
    protected internal static readonly RTU cyu = new RTU();
  }

  internal sealed class RUB {
    internal static readonly RUB cyv = new RUB();
  }

  internal sealed class RUU {
    protected internal static readonly RUU cyw = new RUU();

    internal static readonly RUU cyx = new RUU();
  }

  internal sealed class RVB {
    internal static readonly RVB D = new RVB();
  }

  internal sealed class RVU {
    internal static readonly RVU cyy = new RVU();
  }

  internal sealed class RWU {
    internal static readonly RWU cyz = new RWU();
  }

  /// <summary>
  /// Shared float array with no initializer, so it is null until some code assigns it. It is not
  /// readonly, so both the array reference and each element can change at any time. A reader on
  /// another thread sees either the old or the new array reference, because reference writes are
  /// atomic. It gets no ordering guarantee for element writes.
  /// </summary>
  internal sealed class RXB {
    internal static float[] D;
  }

  internal sealed class RXU {
    protected internal static readonly RXU cza = new RXU();
  }

  /// <summary>
  /// czb is allocated before czc because initializers run top to bottom. Both exist once any static
  /// member of RYB is first touched.
  /// </summary>
  internal sealed class RYB {
    internal static readonly RYB czb = new RYB();

    protected internal static readonly RYB czc = new RYB();
  }

  internal sealed class RZU {
    internal static readonly RZU czd = new RZU();
  }

  internal sealed class SAU {
    internal static readonly SAU cze = new SAU();
  }

  internal sealed class SBB {
    protected internal static readonly SBB czf = new SBB();
  }

  internal sealed class SBU {
    protected internal static readonly SBU czg = new SBU();

    internal static readonly SBU czh = new SBU();
  }

  internal sealed class SCU {
    protected internal static readonly SCU czi = new SCU();
  }

  internal sealed class SDB {
    internal static readonly SDB czj = new SDB();
  }

  internal sealed class SDU {
    protected internal static readonly SDU czk = new SDU();

    internal static readonly SDU czl = new SDU();
  }

  internal sealed class SEU {
    internal static readonly SEU czm = new SEU();
  }

  internal sealed class SFB {
    internal static readonly SFB czn = new SFB();
  }

  internal sealed class SFU {
    protected internal static readonly SFU czo = new SFU();

    internal static readonly SFU czp = new SFU();
  }

  /// <summary>
  /// Parameter names match the Win32 wait-or-timer callback. There, lpParameter is a pointer-sized
  /// context handed back unchanged. TimerOrWaitFired is nonzero when a wait timed out or a timer
  /// fired, and zero when the awaited object was signalled. If an instance is marshalled to native
  /// code, the managed delegate must stay reachable while native code may still call it. Otherwise
  /// the garbage collector can reclaim it.
  /// </summary>
  internal delegate void SGF(nint lpParameter, int TimerOrWaitFired);

  internal sealed class SGU {
    internal static readonly SGU czq = new SGU();
  }

  internal sealed class SHU {
    internal static readonly SHU czr = new SHU();
  }

  internal sealed class SIU {
    protected internal static readonly SIU czs = new SIU();

    internal static readonly SIU czt = new SIU();
  }

  internal sealed class SJB {
    internal static readonly SJB czu = new SJB();
  }

  internal sealed class SJU {
    internal static readonly SJU czv = new SJU();
  }

  internal sealed class SKU {
    protected internal static readonly SKU czw = new SKU();
  }

  /// <summary>
  /// Another sender/args event shape, with a WLF argument. Adding or removing handlers with += and
  /// -= builds a new delegate each time. So a copy taken before raising stays unchanged even if
  /// handlers are removed during the call.
  /// </summary>
  internal delegate void SLF(object sender, WLF e);

  internal sealed class SLU {
    internal static readonly SLU czx = new SLU();
  }

  internal sealed class SMU {
    internal static readonly SMU czy = new SMU();
  }

  internal sealed class SNB {
    internal static readonly SNB czz = new SNB();
  }

  internal sealed class SNU {
    protected internal static readonly SNU daa = new SNU();
  }

  internal sealed class SOB {
    internal static readonly SOB dab = new SOB();
  }

  internal sealed class SOU {
    internal static readonly SOU dac = new SOU();

    protected internal static readonly SOU dad = new SOU();
  }

  internal sealed class SPU {
    internal static readonly SPU dae = new SPU();
  }

  internal sealed class SQB {
    internal static readonly SQB D = new SQB();
  }

  internal sealed class SQU {
    internal static readonly SQU daf = new SQU();
  }

  internal sealed class SRB {
    internal static readonly SRB dag = new SRB();
  }

  internal sealed class SRU {
    internal static readonly SRU dah = new SRU();
  }

  internal sealed class SSU {
    internal static readonly SSU dai = new SSU();
  }

  internal sealed class STU {
    internal static readonly STU daj = new STU();
  }

  internal sealed class SUB {
    internal static readonly SUB dak = new SUB();
  }

  /// <summary>
  /// Reading SUU.dal returns the same object on every access for the life of the process. The
  /// reference is fixed once the type initializer has run.
  /// </summary>
  internal sealed class SUU {
    internal static readonly SUU dal = new SUU();

    protected internal static readonly SUU dam = new SUU();
  }

  internal sealed class SVU {
    internal static readonly SVU dan = new SVU();
  }

  internal sealed class SWU {
    internal static readonly SWU dao = new SWU();
  }

  internal sealed class SXU {
    internal static readonly SXU dap = new SXU();
  }

  internal sealed class SYB {
    protected internal static readonly SYB daq = new SYB();
  }

  internal sealed class SZU {
    internal static readonly SZU dar = new SZU();
  }

  internal sealed class TAU {
    protected internal static readonly TAU das = new TAU();
  }

  internal sealed class TBB {
    protected internal static readonly TBB dat = new TBB();
  }

  internal sealed class TBU {
    protected internal static readonly TBU dau = new TBU();
  }

  internal sealed class TCU {
    internal static readonly TCU dav = new TCU();
  }

  internal sealed class TDB {
    internal static readonly TDB daw = new TDB();
  }

  internal sealed class TEU {
    internal static readonly TEU dax = new TEU();
  }

  internal sealed class TFB {
    internal static readonly TFB day = new TFB();
  }

  internal sealed class TFU {
    protected internal static readonly TFU daz = new TFU();
  }

  /// <summary>
  /// Members get the implicit values 0, 1 and 2 with an int underlying type. default(TGF) and any
  /// unassigned field of this type read as D. Casting another int, for example (TGF)5, compiles and
  /// yields an unnamed value. A switch over the three names needs a default branch to catch such a
  /// value.
  /// </summary>
  internal enum TGF {
    D,
    O,
    U
  }

  internal sealed class TGU {
    internal static readonly TGU dba = new TGU();
  }

  internal sealed class THU {
    internal static readonly THU dbb = new THU();
  }

  /// <summary>
  /// Shared byte array, null until assigned and not readonly. Arrays are reference types, so code
  /// that receives TIB.D and writes to it changes the bytes every other holder sees. A separate
  /// copy needs Clone or Array.Copy.
  /// </summary>
  internal sealed class TIB {
    internal static byte[] D;
  }

  internal sealed class TIU {
    internal static readonly TIU dbc = new TIU();
  }

  internal sealed class TJB {
    internal static readonly TJB dbd = new TJB();
  }

  internal sealed class TJU {
    protected internal static readonly TJU dbe = new TJU();
  }

  internal sealed class TKU {
    protected internal static readonly TKU dbf = new TKU();
  }

  /// <summary>
  /// Five members numbered 0 to 4 in order: D=0, O=1, U=2, N=3, J=4. Inserting a member in the
  /// middle renumbers everything after it. That changes the meaning of any value already stored or
  /// compared as an integer.
  /// </summary>
  internal enum TLF {
    D,
    O,
    U,
    N,
    J
  }

  internal sealed class TLU {
    internal static readonly TLU dbg = new TLU();
  }
  
  internal sealed class TMU {
    internal static readonly TMU dbh = new TMU();
  }

  internal sealed class TNB {
    internal static readonly TNB dbi = new TNB();
  }

  internal sealed class TNU {
    protected internal static readonly TNU dbj = new TNU();
  }

  internal sealed class TOB {
    internal static readonly TOB dbk = new TOB();
  }

  internal sealed class TOU {
    internal static readonly TOU dbl = new TOU();
  }

  internal sealed class TPU {
    internal static readonly TPU dbm = new TPU();
  }

  internal sealed class TQB {
    internal static readonly TQB D = new TQB();
  }

  internal sealed class TQU {
    internal static readonly TQU dbn = new TQU();
  }

  internal sealed class TRB {
    internal static readonly TRB dbo = new TRB();
  }

  internal sealed class TRU {
    protected internal static readonly TRU dbp = new TRU();
  }

  internal sealed class TSU {
    protected internal static readonly TSU dbq = new TSU();
  }

  internal sealed class TTU {
    internal static readonly TTU dbr = new TTU();
  }
  
  internal sealed class TUB {
    protected internal static readonly TUB dbs = new TUB();
  }

  /// <summary>
  /// The default ToString prints the type name, A.TUU, for both dbt and dbu. Text output therefore
  /// cannot distinguish the two instances.
  /// </summary>
  internal sealed class TUU {
    protected internal static readonly TUU dbt = new TUU();

    internal static readonly TUU dbu = new TUU();
  }

  /// <summary>
  /// One process-wide LayerBase slot, null until assigned. Every reader shares whichever layer was
  /// stored last. The stored layer stays reachable, and is not collected, until the field is
  /// cleared or overwritten.
  /// </summary>
  internal sealed class TVB {
    internal static LayerBase D;
  }

  internal sealed class TVU {
    internal static readonly TVU dbv = new TVU();
  }

  internal sealed class TWU {
    internal static readonly TWU dbw = new TWU();
  }

  internal sealed class TXU {
    protected internal static readonly TXU dbx = new TXU();
  }
  
  internal sealed class TYB {
    internal static readonly TYB dby = new TYB();
  }

  internal sealed class TZU {
    internal static readonly TZU dbz = new TZU();
  }

  internal sealed class UAU {
    internal static readonly UAU dca = new UAU();

    protected internal static readonly UAU dcb = new UAU();
  }

  /// <summary>
  /// GetType() returns the same Type object for dcc and dcd. Type-based dispatch treats them
  /// identically, and only a reference check separates them.
  /// </summary>
  internal sealed class UBB {
    protected internal static readonly UBB dcc = new UBB();

    internal static readonly UBB dcd = new UBB();
  }

  internal sealed class UBU {
    internal static readonly UBU dce = new UBU();

    protected internal static readonly UBU dcf = new UBU();
  }

  internal sealed class UCU {
    internal static readonly UCU dcg = new UCU();
  }

  internal sealed class UDB {
    internal static readonly UDB dch = new UDB();
  }

  internal sealed class UEU {
    internal static readonly UEU dci = new UEU();
  }

  internal sealed class UFB {
    protected internal static readonly UFB dcj = new UFB();

    internal static readonly UFB dck = new UFB();
  }

  internal sealed class UFU {
    protected internal static readonly UFU dcl = new UFU();
  }

  internal sealed class UGU {
    protected internal static readonly UGU dcm = new UGU();
  }

  /// <summary>
  /// Holds a DynamicMethod built with System.Reflection.Emit, null until assigned. Its IL must be
  /// fully emitted before the first Invoke or CreateDelegate call. After that the method is
  /// complete and its body can no longer be changed. Keeping it in a static field also keeps it
  /// from being reclaimed.
  /// </summary>
  internal sealed class UHB {
    internal static DynamicMethod D;
  }

  internal sealed class UHU {
    protected internal static readonly UHU dcn = new UHU();

    internal static readonly UHU dco = new UHU();
  }

  internal sealed class UIU {
    internal static readonly UIU dcp = new UIU();
  }

  internal sealed class UJB {
    protected internal static readonly UJB dcq = new UJB();
  }
  
  internal sealed class UJU {
    protected internal static readonly UJU dcr = new UJU();
  }

  /// <summary>
  /// (sender, BKF) handler shape. Delegate equality compares target and method, so -= removes a
  /// handler only when given the same method on the same object. A lambda written again at the
  /// removal site is a different method and does not match the one that was added.
  /// </summary>
  internal delegate void UKF(object sender, BKF e);

  internal sealed class UKU {
    protected internal static readonly UKU dcs = new UKU();
  }

  internal sealed class ULU {
    protected internal static readonly ULU dct = new ULU();
  }

  internal sealed class UMU {
    internal static readonly UMU dcu = new UMU();
  }
  
  internal sealed class UNB {
    internal static readonly UNB dcv = new UNB();
  }

  internal sealed class UNU {
    protected internal static readonly UNU dcw = new UNU();
  }

  internal sealed class UOB {
    internal static readonly UOB dcx = new UOB();
  }

  internal sealed class UOU {
    internal static readonly UOU dcy = new UOU();
  }

  internal sealed class UPU {
    protected internal static readonly UPU dcz = new UPU();
  }

  internal sealed class UQB {
    internal static readonly UQB dda = new UQB();
  }

  internal sealed class UQU {
    protected internal static readonly UQU ddb = new UQU();
  }

  internal sealed class URB {
    internal static readonly URB ddc = new URB();
  }

  internal sealed class URU {
    internal static readonly URU ddd = new URU();
  }

  internal sealed class USU {
    internal static readonly USU dde = new USU();
  }

  internal sealed class UTU {
    internal static readonly UTU ddf = new UTU();
  }

  internal sealed class UUB {
    protected internal static readonly UUB ddg = new UUB();
  }

  internal sealed class UUU {
    protected internal static readonly UUU ddh = new UUU();
  }

  internal sealed class UVB {
    internal static readonly UVB D = new UVB();
  }

  internal sealed class UVU {
    internal static readonly UVU ddi = new UVU();
  }

  internal sealed class UWU {
    internal static readonly UWU ddj = new UWU();
  }

  internal sealed class UXU {
    internal static readonly UXU ddk = new UXU();
  }

  internal sealed class UYB {
    internal static readonly UYB ddl = new UYB();
  }

  internal sealed class UZU {
    internal static readonly UZU ddm = new UZU();
  }

  internal sealed class VAU {
    internal static readonly VAU ddn = new VAU();
  }

  internal sealed class VBB {
    protected internal static readonly VBB ddo = new VBB();
  }

  internal sealed class VBU {
    protected internal static readonly VBU ddp = new VBU();
  }

  internal sealed class VCU {
    internal static readonly VCU ddq = new VCU();
  }

  internal sealed class VDB {
    protected internal static readonly VDB ddr = new VDB();
  }
  
  internal sealed class VEU {
    internal static readonly VEU dds = new VEU();
  }

  internal sealed class VFB {
    internal static readonly VFB ddt = new VFB();
  }

  internal sealed class VFU {
    protected internal static readonly VFU ddu = new VFU();
  }

  internal sealed class VGU {
    internal static readonly VGU ddv = new VGU();
  }

  internal sealed class VHU {
    protected internal static readonly VHU ddw = new VHU();
  }

  internal sealed class VIU {
    internal static readonly VIU ddx = new VIU();

    protected internal static readonly VIU ddy = new VIU();
  }
  
  internal sealed class VJB {
    protected internal static readonly VJB ddz = new VJB();
  }

  internal sealed class VJU {
    internal static readonly VJU dea = new VJU();
  }

  /// <summary>
  /// (sender, QKF) handler shape. GetInvocationList on an instance returns its handlers as separate
  /// delegates. This lets a raiser call each handler itself and carry on when one throws.
  /// </summary>
  internal delegate void VKF(object sender, QKF e);

  internal sealed class VKU {
    protected internal static readonly VKU deb = new VKU();
  }

  internal sealed class VLU {
    protected internal static readonly VLU dec = new VLU();
  }

  internal sealed class VMU {
    internal static readonly VMU ded = new VMU();
  }
  
  internal sealed class VNB {
    protected internal static readonly VNB dee = new VNB();
  }

  internal sealed class VNU {
    internal static readonly VNU def = new VNU();
  }

  internal sealed class VOB {
    internal static readonly VOB deg = new VOB();
  }

  internal sealed class VOU {
    internal static readonly VOU deh = new VOU();
  }

  internal sealed class VPU {
    internal static readonly VPU dei = new VPU();
  }

  internal sealed class VQB {
    protected internal static readonly VQB dej = new VQB();
  }

  internal sealed class VQU {
    internal static readonly VQU dek = new VQU();
  }

  internal sealed class VRB {
    internal static readonly VRB del = new VRB();
  }

  internal sealed class VRU {
    internal static readonly VRU dem = new VRU();
  }

  internal sealed class VSU {
    protected internal static readonly VSU den = new VSU();
  }

  internal sealed class VTU {
    internal static readonly VTU deo = new VTU();
  }
  
  internal sealed class VUB {
    protected internal static readonly VUB dep = new VUB();
  }

  internal sealed class VUU {
    protected internal static readonly VUU deq = new VUU();
  }

  internal sealed class VVB {
    internal static readonly VVB D = new VVB();
  }

  internal sealed class VVU {
    internal static readonly VVU der = new VVU();
  }

  internal sealed class VWU {
    internal static readonly VWU des = new VWU();
  }

  internal sealed class VXU {
    internal static readonly VXU det = new VXU();
  }

  internal sealed class VYB {
    protected internal static readonly VYB deu = new VYB();
  }

  internal sealed class VZU {
    protected internal static readonly VZU dev = new VZU();
  }

  internal sealed class WAU {
    internal static readonly WAU dew = new WAU();
  }

  internal sealed class WBB {
    internal static readonly WBB dex = new WBB();
  }

  internal sealed class WBU {
    protected internal static readonly WBU dey = new WBU();
  }

  internal sealed class WCU {
    protected internal static readonly WCU dez = new WCU();
  }

  /// <summary>
  /// dfa and dfb are never null once WDB is initialized. Neither can be reassigned, so code can
  /// hold either reference without checking it again.
  /// </summary>
  internal sealed class WDB {
    internal static readonly WDB dfa = new WDB();

    protected internal static readonly WDB dfb = new WDB();
  }

  internal sealed class WDU {
    protected internal static readonly WDU dfc = new WDU();
  }

  internal sealed class WEU {
    protected internal static readonly WEU dfd = new WEU();
  }

  internal sealed class WFB {
    internal static readonly WFB dfe = new WFB();
  }

  internal sealed class WFU {
    protected internal static readonly WFU dff = new WFU();

    internal static readonly WFU dfg = new WFU();
  }

  internal sealed class WGU {
    internal static readonly WGU dfh = new WGU();
  }

  internal sealed class WHU {
    internal static readonly WHU dfi = new WHU();
  }

  internal sealed class WIU {
    internal static readonly WIU dfj = new WIU();
  }

  internal sealed class WJB {
    internal static readonly WJB dfk = new WJB();
  }

  internal sealed class WJU {
    internal static readonly WJU dfl = new WJU();
  }

  internal sealed class WKU {
    protected internal static readonly WKU dfm = new WKU();
  }

  internal sealed class WLU {
    protected internal static readonly WLU dfn = new WLU();
  }

  internal sealed class WMU {
    internal static readonly WMU dfo = new WMU();
  }

  internal sealed class WNB {
    internal static readonly WNB dfp = new WNB();
  }

  internal sealed class WNU {
    protected internal static readonly WNU dfq = new WNU();

    internal static readonly WNU dfr = new WNU();
  }

  internal sealed class WOB {
    internal static readonly WOB dfs = new WOB();

    protected internal static readonly WOB dft = new WOB();
  }

  internal sealed class WOU {
    internal static readonly WOU dfu = new WOU();

    protected internal static readonly WOU dfv = new WOU();
  }

  internal sealed class WPU {
    internal static readonly WPU dfw = new WPU();
  }

  internal sealed class WQB {
    internal static readonly WQB D = new WQB();
  }

  internal sealed class WQU {
    internal static readonly WQU dfx = new WQU();
  }

  internal sealed class WRB {
    internal static readonly WRB dfy = new WRB();
  }

  internal sealed class WRU {
    protected internal static readonly WRU dfz = new WRU();
  }

  internal sealed class WSU {
    internal static readonly WSU dga = new WSU();
  }

  internal sealed class WTU {
    protected internal static readonly WTU dgb = new WTU();
  }

  internal sealed class WUB {
    protected internal static readonly WUB dgc = new WUB();
  }

  internal sealed class WUU {
    internal static readonly WUU dgd = new WUU();
  }

  /// <summary>
  /// Untyped shared slot: it can hold any reference, or a value type boxed on assignment. Readers
  /// must cast it back, and a wrong cast throws InvalidCastException. Unboxing needs the exact
  /// boxed type, so an int stored here cannot be read back as (long)WVB.D.
  /// </summary>
  internal sealed class WVB {
    internal static object D;
  }
  
  internal sealed class WVU {
    internal static readonly WVU dge = new WVU();
  }

  internal sealed class WWU {
    internal static readonly WWU dgf = new WWU();
  }

  internal sealed class WXU {
    internal static readonly WXU dgg = new WXU();
  }

  internal sealed class WYB {
    protected internal static readonly WYB dgh = new WYB();
  }

  internal sealed class WZU {
    internal static readonly WZU dgi = new WZU();
  }

  internal sealed class XAU {
    protected internal static readonly XAU dgj = new XAU();
  }

  internal sealed class XBB {
    protected internal static readonly XBB dgk = new XBB();
  }

  internal sealed class XBU {
    protected internal static readonly XBU dgl = new XBU();
  }

  internal sealed class XCU {
    internal static readonly XCU dgm = new XCU();
  }

  internal sealed class XDB {
    internal static readonly XDB dgn = new XDB();
  }

  internal sealed class XEU {
    internal static readonly XEU dgo = new XEU();
  }

  /// <summary>
  /// Like the other pairs, these two objects have no fields, so each costs only an object header.
  /// Adding instance fields later would make every such instance carry that state separately.
  /// </summary>
  internal sealed class XFB {
    internal static readonly XFB dgp = new XFB();

    protected internal static readonly XFB dgq = new XFB();
  }

  internal sealed class XFU {
    protected internal static readonly XFU dgr = new XFU();

    internal static readonly XFU dgs = new XFU();
  }

  internal sealed class XGU {
    internal static readonly XGU dgt = new XGU();
  }

  internal sealed class XHU {
    protected internal static readonly XHU dgu = new XHU();
  }

  /// <summary>
  /// Shared WPF BitmapSource, null until assigned. An unfrozen BitmapSource belongs to the thread
  /// that created it. Use from another thread needs it frozen first, which is allowed when
  /// CanFreeze is true, or a call through its Dispatcher.
  /// </summary>
  internal sealed class XIB {
    internal static BitmapSource D;
  }

  internal sealed class XIU {
    internal static readonly XIU dgv = new XIU();
  }

  internal sealed class XJB {
    internal static readonly XJB dgw = new XJB();
  }

  internal sealed class XJU {
    internal static readonly XJU dgx = new XJU();
  }

  internal sealed class XKU {
    protected internal static readonly XKU dgy = new XKU();
  }

  /// <summary>
  /// Three members, 0, 1 and 2, like TGF, but a separate type. Converting between the two needs an
  /// explicit cast that keeps the number, so TGF.O becomes XLF.O only because both sit at 1.
  /// </summary>
  internal enum XLF {
    D,
    O,
    U
  }

  internal sealed class XLU {
    protected internal static readonly XLU dgz = new XLU();
  }

  internal sealed class XMU {
    internal static readonly XMU dha = new XMU();
  }

  internal sealed class XNB {
    protected internal static readonly XNB dhb = new XNB();
  }

  internal sealed class XNU {
    internal static readonly XNU dhc = new XNU();
  }

  internal sealed class XOB {
    internal static readonly XOB dhd = new XOB();

    protected internal static readonly XOB dhe = new XOB();
  }

  internal sealed class XOU {
    protected internal static readonly XOU dhf = new XOU();
  }

  internal sealed class XPU {
    protected internal static readonly XPU dhg = new XPU();
  }

  internal sealed class XQB {
    protected internal static readonly XQB dhh = new XQB();
  }

  internal sealed class XQU {
    internal static readonly XQU dhi = new XQU();
  }

  internal sealed class XRB {
    internal static readonly XRB dhj = new XRB();
  }

  internal sealed class XRU {
    protected internal static readonly XRU dhk = new XRU();
  }

  internal sealed class XSU {
    protected internal static readonly XSU dhl = new XSU();
    
    internal static readonly XSU dhm = new XSU();
  }

  internal sealed class XTU {
    internal static readonly XTU dhn = new XTU();
  }

  internal sealed class XUB {
    internal static readonly XUB dho = new XUB();
  }

  /// <summary>
  /// Accessing either dhp or dhq triggers initialization of the whole type, so both instances exist
  /// as soon as one of them is read.
  /// </summary>
  internal sealed class XUU {
    protected internal static readonly XUU dhp = new XUU();

    internal static readonly XUU dhq = new XUU();
  }

  internal sealed class XVB {
    internal static readonly XVB D = new XVB();
  }

  internal sealed class XVU {
    internal static readonly XVU dhr = new XVU();
  }

  internal sealed class XWU {
    internal static readonly XWU dhs = new XWU();
  }

  /// <summary>
  /// Shared Magick.NET image, null until assigned. MagickImage implements IDisposable and holds
  /// native memory. Storing a new image here does not dispose the one it replaces, so that memory
  /// lingers until something disposes the old image or its finalizer runs.
  /// </summary>
  internal sealed class XXB {
    internal static MagickImage D;
  }

  internal sealed class XXU {
    protected internal static readonly XXU dht = new XXU();
  }

  internal sealed class XYB {
    protected internal static readonly XYB dhu = new XYB();

    internal static readonly XYB dhv = new XYB();
  }

  internal sealed class XZU {
    internal static readonly XZU dhw = new XZU();
  }

  internal sealed class YAU {
    protected internal static readonly YAU dhx = new YAU();

    internal static readonly YAU dhy = new YAU();
  }

  internal sealed class YBB {
    internal static readonly YBB dhz = new YBB();
  }

  internal sealed class YBU {
    internal static readonly YBU dia = new YBU();
  }
  
  /// <summary>
  /// Shared XCF slot with no initializer, so it starts at XCF's default value. Any code in the
  /// assembly can replace it at any time.
  /// </summary>
  internal sealed class YCB {
    internal static XCF D;
  }

  internal sealed class YCU {
    internal static readonly YCU dib = new YCU();

    protected internal static readonly YCU dic = new YCU();
  }

  internal sealed class YDB {
    protected internal static readonly YDB did = new YDB();
  }

  internal sealed class YEU {
    protected internal static readonly YEU die = new YEU();
  }

  internal sealed class YFB {
    internal static readonly YFB dif = new YFB();

    protected internal static readonly YFB dig = new YFB();
  }

  internal sealed class YFU {
    internal static readonly YFU dih = new YFU();
  }

  internal sealed class YGU {
    protected internal static readonly YGU dii = new YGU();
  }

  /// <summary>
  /// Maps StackFrame objects to object arrays and is null until assigned. Lookups use StackFrame's
  /// default equality comparer. A Dictionary allows concurrent readers only while nothing writes,
  /// so adding entries from several threads needs a lock around every access. Add throws
  /// ArgumentException on a duplicate key, while the indexer overwrites the existing entry.
  /// </summary>
  internal sealed class YHB {
    internal static Dictionary<StackFrame, object[]> D;
  }

  internal sealed class YHU {
    protected internal static readonly YHU dij = new YHU();
  }

  internal sealed class YIU {
    internal static readonly YIU dik = new YIU();
  }

  internal sealed class YJB {
    internal static readonly YJB dil = new YJB();
  }

  internal sealed class YJU {
    protected internal static readonly YJU dim = new YJU();
  }

  /// <summary>
  /// (sender, DKF) handler shape. The delegate type is internal, so any event or member declared
  /// with it must be internal or narrower, because a public member cannot expose an internal type.
  /// </summary>
  internal delegate void YKF(object sender, DKF e);

  internal sealed class YKU {
    protected internal static readonly YKU din = new YKU();
  }

  internal sealed class YLU {
    internal static readonly YLU dio = new YLU();
  }

  internal sealed class YMU {
    internal static readonly YMU dip = new YMU();
  }

  internal sealed class YNB {
    internal static readonly YNB diq = new YNB();
  }

  internal sealed class YNU {
    internal static readonly YNU dir = new YNU();
  }

  /// <summary>
  /// dis is allocated first and dit second. The two never share state, because YOB declares no
  /// instance fields.
  /// </summary>
  internal sealed class YOB {
    internal static readonly YOB dis = new YOB();

    protected internal static readonly YOB dit = new YOB();
  }

  internal sealed class YOU {
    internal static readonly YOU diu = new YOU();
  }

  internal sealed class YPU {
    protected internal static readonly YPU div = new YPU();
  }

  internal sealed class YQB {
    protected internal static readonly YQB diw = new YQB();
  }

  internal sealed class YQU {
    internal static readonly YQU dix = new YQU();
  }

  internal sealed class YRB {
    internal static readonly YRB diy = new YRB();
  }

  internal sealed class YRU {
    protected internal static readonly YRU diz = new YRU();
  }

  internal sealed class YSU {
    internal static readonly YSU dja = new YSU();
  }

  internal sealed class YTU {
    internal static readonly YTU djb = new YTU();
  }

  internal sealed class YUB {
    internal static readonly YUB djc = new YUB();
  }

  /// <summary>
  /// YUU follows the same pair layout as the others: one protected internal field and one internal
  /// field, two distinct objects of the same sealed type.
  /// </summary>
  internal sealed class YUU {
    protected internal static readonly YUU djd = new YUU();

    internal static readonly YUU dje = new YUU();
  }

  internal sealed class YVB {
    internal static readonly YVB D = new YVB();
  }

  internal sealed class YVU {
    internal static readonly YVU djf = new YVU();
  }

  internal sealed class YWU {
    internal static readonly YWU djg = new YWU();
  }

  internal sealed class YXU {
    internal static readonly YXU djh = new YXU();
  }

  internal sealed class YYB {
    internal static readonly YYB dji = new YYB();
  }

  internal sealed class YZU {
    internal static readonly YZU djj = new YZU();
  }

  internal sealed class ZAU {
    internal static readonly ZAU djk = new ZAU();
  }

  internal sealed class ZBB {
    protected internal static readonly ZBB djl = new ZBB();
  }

  internal sealed class ZBU {
    protected internal static readonly ZBU djm = new ZBU();
  }

  internal sealed class ZCU {
    internal static readonly ZCU djn = new ZCU();
  }

  internal sealed class ZDB {
    internal static readonly ZDB djo = new ZDB();

    protected internal static readonly ZDB djp = new ZDB();
  }

  internal sealed class ZEU {
    internal static readonly ZEU djq = new ZEU();
  }

  internal sealed class ZFB {
    internal static readonly ZFB djr = new ZFB();
  }

  internal sealed class ZFU {
    internal static readonly ZFU djs = new ZFU();
  }

  internal sealed class ZGU {
    protected internal static readonly ZGU djt = new ZGU();
  }

  internal sealed class ZHU {
    protected internal static readonly ZHU dju = new ZHU();
  }

  internal sealed class ZIU {
    internal static readonly ZIU djv = new ZIU();
  }

  internal sealed class ZJB {
    protected internal static readonly ZJB djw = new ZJB();
  }

  internal sealed class ZJU {
    protected internal static readonly ZJU djx = new ZJU();
  }

  internal sealed class ZKU {
    protected internal static readonly ZKU djy = new ZKU();
  }

  /// <summary>
  /// Its single member D has value 0, the same as default(ZLF), so a ZLF field that was never
  /// assigned already reads as D. Every nonzero value of this type is unnamed.
  /// </summary>
  internal enum ZLF {
    D
  }

  internal sealed class ZLU {
    internal static readonly ZLU djz = new ZLU();
  }

  internal sealed class ZMU {
    internal static readonly ZMU dka = new ZMU();
  }

  internal sealed class ZNB {
    internal static readonly ZNB dkb = new ZNB();
  }

  internal sealed class ZNU {
    protected internal static readonly ZNU dkc = new ZNU();
  }

  internal sealed class ZOB {
    internal static readonly ZOB dkd = new ZOB();
  }

  internal sealed class ZOU {
    internal static readonly ZOU dke = new ZOU();
  }

  internal sealed class ZPU {
    protected internal static readonly ZPU dkf = new ZPU();
  }

  internal sealed class ZQU {
    internal static readonly ZQU dkg = new ZQU();
  }

  internal sealed class ZRB {
    internal static readonly ZRB dkh = new ZRB();
  }

  internal sealed class ZRU {
    internal static readonly ZRU dki = new ZRU();
  }

  internal sealed class ZSU {
    protected internal static readonly ZSU dkj = new ZSU();
  }

  internal sealed class ZTU {
    internal static readonly ZTU dkk = new ZTU();
  }

  internal sealed class ZUB {
    internal static readonly ZUB dkl = new ZUB();
  }

  /// <summary>
  /// As with the other pairs, dkm and dkn are different objects, so a dictionary keyed by ZUU
  /// treats them as two separate keys.
  /// </summary>
  internal sealed class ZUU {
    protected internal static readonly ZUU dkm = new ZUU();
    
    internal static readonly ZUU dkn = new ZUU();
  }

  internal sealed class ZVB {
    internal static readonly ZVB D = new ZVB();
  }
  
  internal sealed class ZVU {
    internal static readonly ZVU dko = new ZVU();
  }

  internal sealed class ZWU {
    internal static readonly ZWU dkp = new ZWU();
  }

  internal sealed class ZXU {
    protected internal static readonly ZXU dkq = new ZXU();
  }

  internal sealed class ZYB {
    protected internal static readonly ZYB dkr = new ZYB();
  }

  /// <summary>
  /// The final one-instance class. Like the rest, it has no members besides its static field, so
  /// ZZU.dks can be used only as an object reference.
  /// </summary>
  internal sealed class ZZU {
    internal static readonly ZZU dks = new ZZU();
  }
}
