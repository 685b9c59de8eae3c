/*
 * Declares a long run of empty sealed classes in namespace A, along with several enums, a
 * progress-report delegate over Stroke from the painter namespace, and two static classes of
 * string names. Each class holds one or two static readonly fields that store an instance of that
 * same class. The instances carry no data, so code can tell them apart only by type or by
 * reference identity. Five enums give named integer sets, two of them as bit flags. One string
 * class names ports and the other names erosion kinds. None of these types reads or calls another,
 * and no call order is needed.
 */
using System;
using Gaea.Engine.Core.Painter;

namespace A {
	/// <summary>
	/// CXV has no state beyond its own instance. With no ToString override, calling ToString on
	/// CXV.C returns the type's full name, "A.CXV". With no Equals override, two CXV objects
	/// compare equal only when they are the same reference.
	/// </summary>
	internal sealed class CXV {
		/// <summary>
		/// The field is set during the type's static initialization, which the runtime runs once
		/// per app domain under its own lock, so every reader sees this one object. The class
		/// declares no static constructor, so the runtime may run this initializer at any point
		/// before the first access to the field, and not necessarily at that access.
		/// </summary>
		internal static readonly CXV C = new CXV();
	}
	/// <summary>
	/// CXZ follows the same single-instance shape as CXV. CXZ.C is the only CXZ object this file
	/// creates.
	/// </summary>
	internal sealed class CXZ {
		internal static readonly CXZ C = new CXZ();
	}
	/// <summary>
	/// CYA keeps two separate instances. Field initializers run in textual order, so S is built
	/// first and C second. Each initializer calls new, so ReferenceEquals(CYA.S, CYA.C) is false
	/// even though both have the same type.
	/// </summary>
	internal sealed class CYA {
		internal static readonly CYA S = new CYA();

		/// <summary>
		/// No class can derive from a sealed class, so the protected part of protected internal
		/// adds no reach. This field is visible exactly where an internal field would be: anywhere
		/// in this assembly.
		/// </summary>
		protected internal static readonly CYA C = new CYA();
	}
	/// <summary>
	/// The class declares no constructor, so the implicit public one remains, and code in this
	/// assembly can still write new CYM(). That object is a different reference from CYM.C and will
	/// not match it under the default reference equality.
	/// </summary>
	internal sealed class CYM {
		internal static readonly CYM C = new CYM();
	}
	internal sealed class CYP {
		internal static readonly CYP C = new CYP();
	}
	/// <summary>
	/// CYT.C is readonly, so nothing outside the type initializer can assign it. Any reference
	/// taken from it stays the same object for the life of the process.
	/// </summary>
	internal sealed class CYT {
		internal static readonly CYT C = new CYT();
	}
	internal sealed class CYV {
		internal static readonly CYV C = new CYV();
	}
	internal sealed class CYZ {
		internal static readonly CYZ C = new CYZ();
	}
	// <summary>
	// Progress report delegate.
	// </summary>
	// <param name="sender">The sender.</param>
	// <param name="progress">Progress of the Stroke.</param>
	public delegate void CZA(Stroke sender, double progress);
	/// <summary>
	/// CZM is one of the single-field classes that appear before and after the delegate. Apart from
	/// their names and instances, they have the same shape.
	/// </summary>
	internal sealed class CZM {
		internal static readonly CZM C = new CZM();
	}
	internal sealed class CZP {
		internal static readonly CZP C = new CZP();
	}
	/// <summary>
	/// CZT exposes its only instance as protected internal instead of internal. The class is sealed
	/// and internal, so code in this assembly reads CZT.C the same way as the neighboring internal
	/// C fields.
	/// </summary>
	internal sealed class CZT {
		protected internal static readonly CZT C = new CZT();
	}
	internal sealed class CZV {
		internal static readonly CZV C = new CZV();
	}
	internal sealed class CZZ {
		internal static readonly CZZ C = new CZZ();
	}
	/// <summary>
	/// A static field keeps DAM.C reachable from the type itself. The object is therefore never
	/// collected, and reads return the same instance from first use until the app domain unloads.
	/// </summary>
	internal sealed class DAM {
		internal static readonly DAM C = new DAM();
	}
	internal sealed class DAP {
		internal static readonly DAP C = new DAP();
	}
	internal sealed class DAT {
		internal static readonly DAT C = new DAT();
	}
	internal sealed class DAV {
		internal static readonly DAV C = new DAV();
	}
	internal sealed class DAZ {
		internal static readonly DAZ C = new DAZ();
	}
	internal sealed class DBA {
		internal static readonly DBA C = new DBA();
	}
	/// <summary>
	/// DBM has no instance fields, so each DBM object is only an object header. Creating extra ones
	/// with new would cost little memory but would break any identity comparison against DBM.C.
	/// </summary>
	internal sealed class DBM {
		internal static readonly DBM C = new DBM();
	}
	internal sealed class DBP {
		internal static readonly DBP C = new DBP();
	}
	internal sealed class DBT {
		internal static readonly DBT C = new DBT();
	}
	internal sealed class DBZ {
		internal static readonly DBZ C = new DBZ();
	}
	internal sealed class DCM {
		internal static readonly DCM C = new DCM();
	}
	internal sealed class DCP {
		internal static readonly DCP C = new DCP();
	}
	/// <summary>
	/// DCT repeats the two-instance shape of CYA. S is internal and is created first; C is
	/// protected internal and is created second. The two are distinct objects of one type.
	/// </summary>
	internal sealed class DCT {
		internal static readonly DCT S = new DCT();

		protected internal static readonly DCT C = new DCT();
	}
	internal sealed class DCV {
		internal static readonly DCV C = new DCV();
	}
	internal sealed class DCZ {
		internal static readonly DCZ C = new DCZ();
	}
	/// <summary>
	/// DDM does not override GetHashCode or Equals, so using DDM.C as a dictionary or set key
	/// hashes and matches by object identity. A newly constructed DDM would go in as a separate
	/// key.
	/// </summary>
	internal sealed class DDM {
		internal static readonly DDM C = new DDM();
	}
	internal sealed class DDP {
		internal static readonly DDP C = new DDP();
	}
	internal sealed class DDT {
		internal static readonly DDT C = new DDT();
	}
	internal sealed class DDV {
		internal static readonly DDV C = new DDV();
	}
	internal sealed class DDZ {
		internal static readonly DDZ C = new DDZ();
	}
	internal sealed class DEM {
		internal static readonly DEM C = new DEM();
	}
	internal sealed class DEP {
		internal static readonly DEP C = new DEP();
	}
	internal sealed class DET {
		internal static readonly DET C = new DET();
	}
	internal sealed class DEV {
		internal static readonly DEV C = new DEV();
	}
	internal sealed class DEZ {
		internal static readonly DEZ C = new DEZ();
	}
	/// <summary>
	/// DFA.C is the only DFA instance created here. Its type initializer has no side effects beyond
	/// allocating that object.
	/// </summary>
	internal sealed class DFA {
		internal static readonly DFA C = new DFA();
	}
	internal sealed class DFM {
		internal static readonly DFM C = new DFM();
	}
	internal sealed class DFP {
		internal static readonly DFP C = new DFP();
	}
	internal sealed class DFT {
		internal static readonly DFT C = new DFT();
	}
	internal sealed class DFV {
		internal static readonly DFV C = new DFV();
	}
	internal sealed class DFZ {
		internal static readonly DFZ C = new DFZ();
	}
	/// <summary>
	/// DGA is one of the classes whose only field is protected internal, like CZT and DHA. For a
	/// sealed class this gives the same access as internal.
	/// </summary>
	internal sealed class DGA {
		protected internal static readonly DGA C = new DGA();
	}
	internal sealed class DGM {
		internal static readonly DGM C = new DGM();
	}
	internal sealed class DGP {
		internal static readonly DGP C = new DGP();
	}
	internal sealed class DGT {
		internal static readonly DGT C = new DGT();
	}
	internal sealed class DGV {
		internal static readonly DGV C = new DGV();
	}
	internal sealed class DGZ {
		internal static readonly DGZ C = new DGZ();
	}
	internal sealed class DHA {
		protected internal static readonly DHA C = new DHA();
	}
	internal sealed class DHM {
		internal static readonly DHM C = new DHM();
	}
	internal sealed class DHP {
		internal static readonly DHP C = new DHP();
	}
	internal sealed class DHT {
		internal static readonly DHT C = new DHT();
	}
	internal sealed class DHZ {
		internal static readonly DHZ C = new DHZ();
	}
	/// <summary>
	/// DII has the single-field shape of its neighbors. Its C field is built the first time the
	/// runtime initializes the type.
	/// </summary>
	internal sealed class DII {
		internal static readonly DII C = new DII();
	}
	internal sealed class DIM {
		internal static readonly DIM C = new DIM();
	}
	internal sealed class DIP {
		internal static readonly DIP C = new DIP();
	}
	internal sealed class DIT {
		protected internal static readonly DIT C = new DIT();
	}
	internal sealed class DIV {
		internal static readonly DIV C = new DIV();
	}
	internal sealed class DIZ {
		internal static readonly DIZ C = new DIZ();
	}
	internal sealed class DJA {
		internal static readonly DJA C = new DJA();
	}
	internal sealed class DJM {
		internal static readonly DJM C = new DJM();
	}
	internal sealed class DJP {
		internal static readonly DJP C = new DJP();
	}
	internal sealed class DJT {
		internal static readonly DJT C = new DJT();
	}
	internal sealed class DJZ {
		internal static readonly DJZ C = new DJZ();
	}
	/// <summary>
	/// DKA.C is protected internal, which for this sealed, internal class means any code in the
	/// assembly can read it.
	/// </summary>
	internal sealed class DKA {
		protected internal static readonly DKA C = new DKA();
	}
	internal sealed class DKM {
		internal static readonly DKM C = new DKM();
	}
	internal sealed class DKP {
		internal static readonly DKP C = new DKP();
	}
	internal sealed class DKT {
		internal static readonly DKT C = new DKT();
	}
	internal sealed class DKV {
		internal static readonly DKV C = new DKV();
	}
	internal sealed class DKZ {
		internal static readonly DKZ C = new DKZ();
	}
	internal sealed class DLA {
		internal static readonly DLA C = new DLA();
	}
	internal sealed class DLM {
		internal static readonly DLM C = new DLM();
	}
	internal sealed class DLP {
		internal static readonly DLP C = new DLP();
	}
	internal sealed class DLT {
		internal static readonly DLT C = new DLT();
	}
	internal sealed class DLZ {
		internal static readonly DLZ C = new DLZ();
	}
	internal sealed class DMM {
		internal static readonly DMM C = new DMM();
	}
	internal sealed class DMP {
		internal static readonly DMP C = new DMP();
	}
	/// <summary>
	/// DMT reverses the order used by CYA and DCT. Here C is internal and created first, and S is
	/// protected internal and created second. Which name is built first, and which one has the
	/// wider modifier, depends on the class.
	/// </summary>
	internal sealed class DMT {
		internal static readonly DMT C = new DMT();

		protected internal static readonly DMT S = new DMT();
	}
	internal sealed class DMV {
		internal static readonly DMV C = new DMV();
	}
	internal sealed class DMZ {
		internal static readonly DMZ C = new DMZ();
	}
	internal sealed class DNA {
		internal static readonly DNA C = new DNA();
	}
	internal sealed class DNM {
		internal static readonly DNM C = new DNM();
	}
	internal sealed class DNP {
		internal static readonly DNP C = new DNP();
	}
	internal sealed class DNT {
		internal static readonly DNT C = new DNT();
	}
	internal sealed class DNZ {
		internal static readonly DNZ C = new DNZ();
	}
	internal sealed class DOA {
		internal static readonly DOA C = new DOA();
	}
	internal sealed class DOM {
		internal static readonly DOM C = new DOM();
	}
	internal sealed class DOP {
		internal static readonly DOP C = new DOP();
	}
	internal sealed class DOT {
		internal static readonly DOT C = new DOT();
	}
	internal sealed class DOZ {
		internal static readonly DOZ C = new DOZ();
	}
	internal sealed class DPM {
		internal static readonly DPM C = new DPM();
	}
	internal sealed class DPP {
		internal static readonly DPP C = new DPP();
	}

	/// <summary>
	/// DPT follows a blank line but has the same single-instance shape as the classes before it.
	/// </summary>
	internal sealed class DPT {
		internal static readonly DPT C = new DPT();
	}
	internal sealed class DPV {
		internal static readonly DPV C = new DPV();
	}
	internal sealed class DPZ {
		internal static readonly DPZ C = new DPZ();
	}
	internal sealed class DQM {
		internal static readonly DQM C = new DQM();
	}
	internal sealed class DQP {
		internal static readonly DQP C = new DQP();
	}
	internal sealed class DQT {
		protected internal static readonly DQT C = new DQT();
	}
	internal sealed class DQV {
		internal static readonly DQV C = new DQV();
	}
	internal sealed class DQZ {
		internal static readonly DQZ C = new DQZ();
	}
	internal sealed class DRM {
		internal static readonly DRM C = new DRM();
	}
	internal sealed class DRP {
		internal static readonly DRP C = new DRP();
	}
	internal sealed class DRT {
		internal static readonly DRT C = new DRT();
	}
	internal sealed class DRV {
		internal static readonly DRV C = new DRV();
	}
	internal sealed class DRZ {
		internal static readonly DRZ C = new DRZ();
	}
	internal sealed class DSM {
		internal static readonly DSM C = new DSM();
	}
	internal sealed class DSP {
		internal static readonly DSP C = new DSP();
	}
	/// <summary>
	/// DST.C is protected internal. Since DST is sealed, no derived class can exist to make use of
	/// the protected part.
	/// </summary>
	internal sealed class DST {
		protected internal static readonly DST C = new DST();
	}
	internal sealed class DSV {
		internal static readonly DSV C = new DSV();
	}
	internal sealed class DSZ {
		internal static readonly DSZ C = new DSZ();
	}
	internal sealed class DTM {
		internal static readonly DTM C = new DTM();
	}
	internal sealed class DTP {
		internal static readonly DTP C = new DTP();
	}
	internal sealed class DTT {
		internal static readonly DTT C = new DTT();
	}
	internal sealed class DTV {
		internal static readonly DTV C = new DTV();
	}
	internal sealed class DTZ {
		internal static readonly DTZ C = new DTZ();
	}
	/// <summary>
	/// DUA gives protected internal access to its one instance. Access from inside the assembly is
	/// the same as for DUM.C below.
	/// </summary>
	internal sealed class DUA {
		protected internal static readonly DUA C = new DUA();
	}
	internal sealed class DUM {
		internal static readonly DUM C = new DUM();
	}
	internal sealed class DUP {
		internal static readonly DUP C = new DUP();
	}
	internal sealed class DUT {
		internal static readonly DUT C = new DUT();
	}
	internal sealed class DUV {
		internal static readonly DUV C = new DUV();
	}
	internal sealed class DUZ {
		internal static readonly DUZ C = new DUZ();
	}
	internal sealed class DVM {
		internal static readonly DVM C = new DVM();
	}
	internal sealed class DVP {
		internal static readonly DVP C = new DVP();
	}
	internal sealed class DVT {
		internal static readonly DVT C = new DVT();
	}
	internal sealed class DVV {
		internal static readonly DVV C = new DVV();
	}
	internal sealed class DVZ {
		internal static readonly DVZ C = new DVZ();
	}
	internal sealed class DWA {
		internal static readonly DWA C = new DWA();
	}
	internal sealed class DWM {
		internal static readonly DWM C = new DWM();
	}
	internal sealed class DWP {
		internal static readonly DWP C = new DWP();
	}
	internal sealed class DWT {
		internal static readonly DWT C = new DWT();
	}
	internal sealed class DWZ {
		internal static readonly DWZ C = new DWZ();
	}
	internal sealed class DXA {
		internal static readonly DXA C = new DXA();
	}
	internal sealed class DXM {
		internal static readonly DXM C = new DXM();
	}
	internal sealed class DXP {
		internal static readonly DXP C = new DXP();
	}
	internal sealed class DXT {
		internal static readonly DXT C = new DXT();
	}
	internal sealed class DXZ {
		internal static readonly DXZ C = new DXZ();
	}
	/// <summary>
	/// DYA is sealed with one internal instance. The readonly modifier keeps that field fixed after
	/// static initialization.
	/// </summary>
	internal sealed class DYA {
		internal static readonly DYA C = new DYA();
	}
	internal sealed class DYM {
		internal static readonly DYM C = new DYM();
	}
	internal sealed class DYP {
		internal static readonly DYP C = new DYP();
	}
	internal sealed class DYT {
		internal static readonly DYT C = new DYT();
	}
	internal sealed class DYV {
		internal static readonly DYV C = new DYV();
	}
	internal sealed class DYZ {
		internal static readonly DYZ C = new DYZ();
	}
	internal sealed class DZI {
		internal static readonly DZI C = new DZI();
	}
	internal sealed class DZM {
		internal static readonly DZM C = new DZM();
	}
	internal sealed class DZP {
		internal static readonly DZP C = new DZP();
	}
	internal sealed class DZT {
		internal static readonly DZT C = new DZT();
	}
	internal sealed class DZV {
		internal static readonly DZV C = new DZV();
	}
	internal sealed class DZZ {
		internal static readonly DZZ C = new DZZ();
	}
	internal sealed class EAM {
		internal static readonly EAM C = new EAM();
	}
	internal sealed class EAP {
		internal static readonly EAP C = new EAP();
	}
	internal sealed class EAT {
		protected internal static readonly EAT C = new EAT();
	}
	internal sealed class EAV {
		internal static readonly EAV C = new EAV();
	}
	internal sealed class EAZ {
		internal static readonly EAZ C = new EAZ();
	}
	internal sealed class EBA {
		internal static readonly EBA C = new EBA();
	}
	internal sealed class EBM {
		internal static readonly EBM C = new EBM();
	}
	internal sealed class EBP {
		internal static readonly EBP C = new EBP();
	}
	internal sealed class EBT {
		internal static readonly EBT C = new EBT();
	}
	internal sealed class EBZ {
		internal static readonly EBZ C = new EBZ();
	}
	internal sealed class ECM {
		internal static readonly ECM C = new ECM();
	}
	internal sealed class ECP {
		internal static readonly ECP C = new ECP();
	}
	/// <summary>
	/// ECT matches CYA and DCT: S is internal and created first, C is protected internal and
	/// created second. ReferenceEquals(ECT.S, ECT.C) is false.
	/// </summary>
	internal sealed class ECT {
		internal static readonly ECT S = new ECT();

		protected internal static readonly ECT C = new ECT();
	}
	internal sealed class ECV {
		internal static readonly ECV C = new ECV();
	}
	internal sealed class ECZ {
		internal static readonly ECZ C = new ECZ();
	}
	internal sealed class EDI {
		internal static readonly EDI C = new EDI();
	}
	internal sealed class EDM {
		internal static readonly EDM C = new EDM();
	}
	internal sealed class EDP {
		internal static readonly EDP C = new EDP();
	}
	internal sealed class EDT {
		internal static readonly EDT C = new EDT();
	}
	internal sealed class EDV {
		internal static readonly EDV C = new EDV();
	}
	internal sealed class EDZ {
		internal static readonly EDZ C = new EDZ();
	}
	[Flags]
	public enum EEA {
		/// <summary>
		/// Because of the Flags attribute, ToString on a value with an exact member, such as 7,
		/// prints that member's name. A value with no single member, such as 9, is written as a
		/// comma-separated list of the members that make it up.
		/// </summary>
		C = 7,
		/// <summary>
		/// HasFlag(EEA.C) is true only when all of S, E and M are set. For the value 3 (S|E), 3
		/// &amp; 7 = 3, which is not 7, so the test is false. For 7 it is true.
		/// </summary>
		S = 1,
		/// <summary>
		/// (value &amp; EEA.E) != 0 tests bit 2 alone. This succeeds for E, for C, and for any
		/// combination that includes E.
		/// </summary>
		E = 2,
		M = 4,
		/// <summary>
		/// I = 8 lies outside C, so masking with EEA.C or clearing C never affects it. default(EEA)
		/// is 0, which names no member.
		/// </summary>
		I = 8
	}
	internal sealed class EEM {
		internal static readonly EEM C = new EEM();
	}
	internal sealed class EEP {
		internal static readonly EEP C = new EEP();
	}
	internal sealed class EET {
		protected internal static readonly EET C = new EET();
	}
	internal sealed class EEV {
		internal static readonly EEV C = new EEV();
	}
	internal sealed class EEZ {
		internal static readonly EEZ C = new EEZ();
	}
	internal sealed class EFA {
		protected internal static readonly EFA C = new EFA();
	}
	internal sealed class EFM {
		internal static readonly EFM C = new EFM();
	}
	internal sealed class EFP {
		internal static readonly EFP C = new EFP();
	}
	internal sealed class EFT {
		internal static readonly EFT C = new EFT();
	}
	internal sealed class EFV {
		internal static readonly EFV C = new EFV();
	}
	internal sealed class EFZ {
		internal static readonly EFZ C = new EFZ();
	}
	/// <summary>
	/// EGE is marked Flags but gives C and S the same value, 1, so the two names are
	/// interchangeable. ToString on 1 can print either name. M = 3 equals S|E, which combines both
	/// low bits.
	/// </summary>
	[Flags]
	public enum EGE {
		C = 1,
		/// <summary>
		/// Because S equals C, a switch statement cannot use both as separate case labels, and
		/// comparing a value to either name gives the same result.
		/// </summary>
		S = 1,
		E = 2,
		/// <summary>
		/// HasFlag(EGE.M) needs both bit 1 and bit 2 set. HasFlag(EGE.E) is true for both E and M,
		/// since M contains bit 2.
		/// </summary>
		M = 3
	}
	internal sealed class EGM {
		internal static readonly EGM C = new EGM();
	}
	internal sealed class EGP {
		internal static readonly EGP C = new EGP();
	}
	internal sealed class EGT {
		protected internal static readonly EGT C = new EGT();
	}
	internal sealed class EGV {
		internal static readonly EGV C = new EGV();
	}
	internal sealed class EGZ {
		internal static readonly EGZ C = new EGZ();
	}
	internal sealed class EHA {
		internal static readonly EHA C = new EHA();
	}
	internal sealed class EHM {
		internal static readonly EHM C = new EHM();
	}
	internal sealed class EHP {
		internal static readonly EHP C = new EHP();
	}
	internal sealed class EHT {
		internal static readonly EHT C = new EHT();
	}
	internal sealed class EHV {
		internal static readonly EHV C = new EHV();
	}
	internal sealed class EHZ {
		internal static readonly EHZ C = new EHZ();
	}
	internal sealed class EIM {
		internal static readonly EIM C = new EIM();
	}
	internal sealed class EIP {
		internal static readonly EIP C = new EIP();
	}
	internal sealed class EIT {
		internal static readonly EIT C = new EIT();
	}
	internal sealed class EIV {
		internal static readonly EIV C = new EIV();
	}
	internal sealed class EIZ {
		internal static readonly EIZ C = new EIZ();
	}
	internal sealed class EJA {
		internal static readonly EJA C = new EJA();
	}
	internal sealed class EJM {
		internal static readonly EJM C = new EJM();
	}
	internal sealed class EJP {
		internal static readonly EJP C = new EJP();
	}
	internal sealed class EJT {
		internal static readonly EJT C = new EJT();
	}
	internal sealed class EJZ {
		internal static readonly EJZ C = new EJZ();
	}
	internal sealed class EKA {
		internal static readonly EKA C = new EKA();
	}
	internal sealed class EKM {
		internal static readonly EKM C = new EKM();
	}
	internal sealed class EKP {
		internal static readonly EKP C = new EKP();
	}
	internal sealed class EKT {
		internal static readonly EKT C = new EKT();
	}
	internal sealed class EKZ {
		internal static readonly EKZ C = new EKZ();
	}
	internal sealed class ELA {
		internal static readonly ELA C = new ELA();
	}
	internal sealed class ELM {
		internal static readonly ELM C = new ELM();
	}
	internal sealed class ELP {
		internal static readonly ELP C = new ELP();
	}
	internal sealed class ELT {
		internal static readonly ELT C = new ELT();
	}
	internal sealed class ELZ {
		internal static readonly ELZ C = new ELZ();
	}
	internal sealed class EMM {
		internal static readonly EMM C = new EMM();
	}
	internal sealed class EMP {
		internal static readonly EMP C = new EMP();
	}
	internal sealed class EMT {
		internal static readonly EMT C = new EMT();
	}
	internal sealed class EMV {
		internal static readonly EMV C = new EMV();
	}
	internal sealed class EMZ {
		internal static readonly EMZ C = new EMZ();
	}
	internal sealed class ENA {
		internal static readonly ENA C = new ENA();
	}
	internal sealed class ENM {
		internal static readonly ENM C = new ENM();
	}
	internal sealed class ENP {
		internal static readonly ENP C = new ENP();
	}
	internal sealed class ENT {
		internal static readonly ENT C = new ENT();
	}
	internal sealed class ENZ {
		internal static readonly ENZ C = new ENZ();
	}
	internal sealed class EOA {
		protected internal static readonly EOA C = new EOA();
	}
	internal sealed class EOM {
		internal static readonly EOM C = new EOM();
	}
	internal sealed class EOP {
		internal static readonly EOP C = new EOP();
	}
	internal sealed class EOT {
		internal static readonly EOT C = new EOT();
	}
	internal sealed class EOZ {
		internal static readonly EOZ C = new EOZ();
	}
	/// <summary>
	/// EPA is not marked Flags, yet its values are the separate bits 2, 4 and 8. default(EPA), or
	/// any zero-initialized field, is 0, which matches no member. Enum.IsDefined also returns false
	/// for combined values such as 6.
	/// </summary>
	internal enum EPA {
		/// <summary>
		/// C starts at 2, not 0, so it cannot be the default value of an EPA variable.
		/// </summary>
		C = 2,
		S = 4,
		/// <summary>
		/// Casting an unnamed value such as 12 to EPA is allowed. Because the type has no Flags
		/// attribute, ToString prints that value as the number "12" and not as member names.
		/// </summary>
		E = 8
	}
	internal sealed class EPM {
		internal static readonly EPM C = new EPM();
	}
	internal sealed class EPP {
		internal static readonly EPP C = new EPP();
	}
	/// <summary>
	/// EPT puts the internal C first and the protected internal S second, in the same order as DMT.
	/// </summary>
	internal sealed class EPT {
		internal static readonly EPT C = new EPT();

		protected internal static readonly EPT S = new EPT();
	}
	internal sealed class EPV {
		internal static readonly EPV C = new EPV();
	}
	internal sealed class EPZ {
		internal static readonly EPZ C = new EPZ();
	}
	internal sealed class EQM {
		internal static readonly EQM C = new EQM();
	}
	internal sealed class EQP {
		internal static readonly EQP C = new EQP();
	}
	internal sealed class EQT {
		internal static readonly EQT C = new EQT();
	}
	internal sealed class EQV {
		internal static readonly EQV C = new EQV();
	}

	internal sealed class EQZ {
		internal static readonly EQZ C = new EQZ();
	}
	internal sealed class ERM {
		internal static readonly ERM C = new ERM();
	}
	internal sealed class ERP {
		internal static readonly ERP C = new ERP();
	}
	internal sealed class ERT {
		internal static readonly ERT C = new ERT();
	}
	internal sealed class ERV {
		internal static readonly ERV C = new ERV();
	}
	internal sealed class ERZ {
		internal static readonly ERZ C = new ERZ();
	}
	internal sealed class ESM {
		internal static readonly ESM C = new ESM();
	}
	internal sealed class ESP {
		internal static readonly ESP C = new ESP();
	}
	internal sealed class EST {
		protected internal static readonly EST C = new EST();
	}
	internal sealed class ESV {
		internal static readonly ESV C = new ESV();
	}
	internal sealed class ESZ {
		internal static readonly ESZ C = new ESZ();
	}
	internal sealed class ETM {
		internal static readonly ETM C = new ETM();
	}
	internal sealed class ETP {
		internal static readonly ETP C = new ETP();
	}
	/// <summary>
	/// ETT builds the internal S before the protected internal C. The two are distinct objects of
	/// one type.
	/// </summary>
	internal sealed class ETT {
		internal static readonly ETT S = new ETT();

		protected internal static readonly ETT C = new ETT();
	}
	internal sealed class ETV {
		internal static readonly ETV C = new ETV();
	}
	internal sealed class ETZ {
		internal static readonly ETZ C = new ETZ();
	}
	internal sealed class EUA {
		internal static readonly EUA C = new EUA();
	}
	internal sealed class EUM {
		internal static readonly EUM C = new EUM();
	}
	internal sealed class EUP {
		internal static readonly EUP C = new EUP();
	}
	internal sealed class EUT {
		internal static readonly EUT C = new EUT();
	}
	internal sealed class EUV {
		internal static readonly EUV C = new EUV();
	}
	internal sealed class EUZ {
		internal static readonly EUZ C = new EUZ();
	}
	internal sealed class EVM {
		internal static readonly EVM C = new EVM();
	}
	internal sealed class EVP {
		internal static readonly EVP C = new EVP();
	}
	internal sealed class EVT {
		protected internal static readonly EVT C = new EVT();
	}
	internal sealed class EVV {
		internal static readonly EVV C = new EVV();
	}
	internal sealed class EVZ {
		internal static readonly EVZ C = new EVZ();
	}
	/// <summary>
	/// EWA also has two instances: S is internal and created first, C is protected internal and
	/// created second.
	/// </summary>
	internal sealed class EWA {
		internal static readonly EWA S = new EWA();

		protected internal static readonly EWA C = new EWA();
	}
	internal sealed class EWM {
		internal static readonly EWM C = new EWM();
	}
	internal sealed class EWP {
		internal static readonly EWP C = new EWP();
	}
	internal sealed class EWT {
		internal static readonly EWT C = new EWT();
	}
	internal sealed class EWZ {
		internal static readonly EWZ C = new EWZ();
	}
	internal sealed class EXA {
		protected internal static readonly EXA C = new EXA();
	}
	internal sealed class EXM {
		internal static readonly EXM C = new EXM();
	}
	internal sealed class EXP {
		internal static readonly EXP C = new EXP();
	}
	internal sealed class EXT {
		internal static readonly EXT C = new EXT();
	}
	internal sealed class EXV {
		internal static readonly EXV C = new EXV();
	}
	internal sealed class EXZ {
		internal static readonly EXZ C = new EXZ();
	}
	internal sealed class EYA {
		protected internal static readonly EYA C = new EYA();
	}
	internal sealed class EYM {
		internal static readonly EYM C = new EYM();
	}
	internal sealed class EYP {
		internal static readonly EYP C = new EYP();
	}
	internal sealed class EYT {
		internal static readonly EYT C = new EYT();
	}
	internal sealed class EYV {
		internal static readonly EYV C = new EYV();
	}
	internal sealed class EYZ {
		internal static readonly EYZ C = new EYZ();
	}
	internal sealed class EZM {
		internal static readonly EZM C = new EZM();
	}
	internal sealed class EZP {
		internal static readonly EZP C = new EZP();
	}
	/// <summary>
	/// EZT.C is protected internal. On this sealed class that matches internal access.
	/// </summary>
	internal sealed class EZT {
		protected internal static readonly EZT C = new EZT();
	}
	internal sealed class EZV {
		internal static readonly EZV C = new EZV();
	}
	internal sealed class EZZ {
		internal static readonly EZZ C = new EZZ();
	}
	internal sealed class FAM {
		internal static readonly FAM C = new FAM();
	}
	internal sealed class FAP {
		internal static readonly FAP C = new FAP();
	}
	internal sealed class FAT {
		internal static readonly FAT C = new FAT();
	}
	internal sealed class FAV {
		internal static readonly FAV C = new FAV();
	}
	internal sealed class FAZ {
		internal static readonly FAZ C = new FAZ();
	}
	internal sealed class FBA {
		internal static readonly FBA C = new FBA();
	}
	internal sealed class FBP {
		internal static readonly FBP C = new FBP();
	}
	internal sealed class FBT {
		internal static readonly FBT C = new FBT();
	}
	internal sealed class FBZ {
		internal static readonly FBZ C = new FBZ();
	}
	internal sealed class FCM {
		internal static readonly FCM C = new FCM();
	}
	internal sealed class FCP {
		internal static readonly FCP C = new FCP();
	}
	internal sealed class FCT {
		protected internal static readonly FCT C = new FCT();
	}
	internal sealed class FCV {
		internal static readonly FCV C = new FCV();
	}
	internal sealed class FCZ {
		internal static readonly FCZ C = new FCZ();
	}
	internal sealed class FDM {
		internal static readonly FDM C = new FDM();
	}
	internal sealed class FDP {
		internal static readonly FDP C = new FDP();
	}
	internal sealed class FDT {
		internal static readonly FDT C = new FDT();
	}
	internal sealed class FDV {
		internal static readonly FDV C = new FDV();
	}
	internal sealed class FDZ {
		internal static readonly FDZ C = new FDZ();
	}
	internal sealed class FEM {
		internal static readonly FEM C = new FEM();
	}
	internal sealed class FEP {
		internal static readonly FEP C = new FEP();
	}
	internal sealed class FET {
		internal static readonly FET C = new FET();
	}
	internal sealed class FEV {
		internal static readonly FEV C = new FEV();
	}
	internal sealed class FEZ {
		internal static readonly FEZ C = new FEZ();
	}
	internal sealed class FFA {
		internal static readonly FFA C = new FFA();
	}
	internal sealed class FFM {
		internal static readonly FFM C = new FFM();
	}
	internal sealed class FFP {
		internal static readonly FFP C = new FFP();
	}
	internal sealed class FFT {
		internal static readonly FFT C = new FFT();
	}
	internal sealed class FFZ {
		internal static readonly FFZ C = new FFZ();
	}
	internal sealed class FGA {
		protected internal static readonly FGA C = new FGA();
	}
	internal sealed class FGM {
		internal static readonly FGM C = new FGM();
	}
	internal sealed class FGP {
		internal static readonly FGP C = new FGP();
	}
	internal sealed class FGT {
		internal static readonly FGT C = new FGT();
	}
	internal sealed class FGV {
		internal static readonly FGV C = new FGV();
	}
	internal sealed class FGZ {
		internal static readonly FGZ C = new FGZ();
	}
	internal sealed class FHA {
		protected internal static readonly FHA C = new FHA();
	}
	internal sealed class FHM {
		internal static readonly FHM C = new FHM();
	}
	internal sealed class FHP {
		internal static readonly FHP C = new FHP();
	}
	internal sealed class FHT {
		internal static readonly FHT C = new FHT();
	}
	internal sealed class FHV {
		internal static readonly FHV C = new FHV();
	}
	internal sealed class FHZ {
		internal static readonly FHZ C = new FHZ();
	}

	/// <summary>
	/// FII follows a blank line and has the same single-field shape as its neighbors.
	/// </summary>
	internal sealed class FII {
		internal static readonly FII C = new FII();
	}
	internal sealed class FIM {
		internal static readonly FIM C = new FIM();
	}
	internal sealed class FIP {
		internal static readonly FIP C = new FIP();
	}
	internal sealed class FIT {
		protected internal static readonly FIT C = new FIT();
	}
	internal sealed class FIV {
		internal static readonly FIV C = new FIV();
	}
	internal sealed class FIZ {
		internal static readonly FIZ C = new FIZ();
	}
	/// <summary>
	/// FJA creates C first as internal, then S as protected internal. This is the same order as DMT
	/// and EPT.
	/// </summary>
	internal sealed class FJA {
		internal static readonly FJA C = new FJA();

		protected internal static readonly FJA S = new FJA();
	}
	internal sealed class FJM {
		internal static readonly FJM C = new FJM();
	}
	internal sealed class FJP {
		internal static readonly FJP C = new FJP();
	}
	internal sealed class FJT {
		internal static readonly FJT C = new FJT();
	}
	internal sealed class FJZ {
		internal static readonly FJZ C = new FJZ();
	}
	internal sealed class FKA {
		protected internal static readonly FKA C = new FKA();
	}
	/// <summary>
	/// FKE counts up from 0, so default(FKE) and any uninitialized FKE field equal C. S and E take
	/// the implicit values 1 and 2.
	/// </summary>
	public enum FKE {
		C = 0,
		S,
		/// <summary>
		/// Since no Flags attribute is present, the values 0 to 2 are the only named ones. A cast
		/// such as (FKE)3 is still allowed and prints as "3".
		/// </summary>
		E
	}
	internal sealed class FKM {
		internal static readonly FKM C = new FKM();
	}
	internal sealed class FKP {
		internal static readonly FKP C = new FKP();
	}
	internal sealed class FKT {
		internal static readonly FKT C = new FKT();
	}
	internal sealed class FKV {
		internal static readonly FKV C = new FKV();
	}
	internal sealed class FKZ {
		internal static readonly FKZ C = new FKZ();
	}
	internal sealed class FLA {
		internal static readonly FLA C = new FLA();
	}
	/// <summary>
	/// FLE holds three port names as static string fields that are neither const nor readonly. Each
	/// use reads the field at run time, so an assignment anywhere in the program changes the name
	/// every later reader sees. Other assemblies also read the current value and do not carry a
	/// copy of their own.
	/// </summary>
	public static class FLE {
		/// <summary>
		/// String comparison with == is ordinal and case-sensitive, so "input" would not equal
		/// PrimaryInput, whose value is "Input".
		/// </summary>
		public static string PrimaryInput = "Input";

		public static string PrimaryOutput = "Output";

		/// <summary>
		/// Mask uses "Mask" as its value, which differs from both PrimaryInput and PrimaryOutput,
		/// so the three names stay distinct as long as none is reassigned.
		/// </summary>
		public static string Mask = "Mask";
	}
	internal sealed class FLM {
		internal static readonly FLM C = new FLM();
	}
	internal sealed class FLP {
		internal static readonly FLP C = new FLP();
	}
	internal sealed class FLT {
		internal static readonly FLT C = new FLT();
	}
	internal sealed class FLZ {
		internal static readonly FLZ C = new FLZ();
	}
	internal sealed class FMM {
		internal static readonly FMM C = new FMM();
	}
	internal sealed class FMP {
		internal static readonly FMP C = new FMP();
	}
	/// <summary>
	/// FMT follows DMT's order: internal C is built first, then protected internal S.
	/// </summary>
	internal sealed class FMT {
		internal static readonly FMT C = new FMT();

		protected internal static readonly FMT S = new FMT();
	}
	internal sealed class FMV {
		internal static readonly FMV C = new FMV();
	}
	internal sealed class FMZ {
		internal static readonly FMZ C = new FMZ();
	}
	internal sealed class FNA {
		internal static readonly FNA C = new FNA();
	}
	/// <summary>
	/// FNE has the same values as FKE (C = 0, S = 1, E = 2) but is a separate type. FNE.S and FKE.S
	/// both hold 1, yet code must cast before comparing or assigning one to the other. default(FNE)
	/// is C.
	/// </summary>
	public enum FNE {
		C = 0,
		S,
		E
	}
	internal sealed class FNM {
		internal static readonly FNM C = new FNM();
	}
	internal sealed class FNP {
		internal static readonly FNP C = new FNP();
	}
	internal sealed class FNT {
		internal static readonly FNT C = new FNT();
	}
	internal sealed class FNZ {
		internal static readonly FNZ C = new FNZ();
	}
	internal sealed class FOA {
		protected internal static readonly FOA C = new FOA();
	}
	internal sealed class FOM {
		internal static readonly FOM C = new FOM();
	}
	internal sealed class FOP {
		internal static readonly FOP C = new FOP();
	}
	internal sealed class FOT {
		internal static readonly FOT C = new FOT();
	}
	internal sealed class FOV {
		internal static readonly FOV C = new FOV();
	}
	internal sealed class FOZ {
		internal static readonly FOZ C = new FOZ();
	}
	internal sealed class FPM {
		internal static readonly FPM C = new FPM();
	}
	internal sealed class FPP {
		internal static readonly FPP C = new FPP();
	}
	internal sealed class FPT {
		internal static readonly FPT C = new FPT();
	}
	internal sealed class FPV {
		internal static readonly FPV C = new FPV();
	}
	internal sealed class FPZ {
		internal static readonly FPZ C = new FPZ();
	}
	internal sealed class FQI {
		internal static readonly FQI C = new FQI();
	}
	internal sealed class FQM {
		internal static readonly FQM C = new FQM();
	}
	internal sealed class FQP {
		internal static readonly FQP C = new FQP();
	}
	/// <summary>
	/// FQT.C is protected internal, which for a sealed, internal class is equivalent to internal.
	/// </summary>
	internal sealed class FQT {
		protected internal static readonly FQT C = new FQT();
	}
	internal sealed class FQV {
		internal static readonly FQV C = new FQV();
	}
	internal sealed class FQZ {
		internal static readonly FQZ C = new FQZ();
	}
	internal sealed class FRM {
		internal static readonly FRM C = new FRM();
	}
	internal sealed class FRP {
		internal static readonly FRP C = new FRP();
	}
	internal sealed class FRT {
		internal static readonly FRT C = new FRT();
	}
	internal sealed class FRV {
		internal static readonly FRV C = new FRV();
	}
	internal sealed class FRZ {
		internal static readonly FRZ C = new FRZ();
	}
	internal sealed class FSM {
		internal static readonly FSM C = new FSM();
	}
	internal sealed class FSP {
		internal static readonly FSP C = new FSP();
	}
	internal sealed class FST {
		protected internal static readonly FST C = new FST();
	}
	internal sealed class FSV {
		internal static readonly FSV C = new FSV();
	}
	internal sealed class FSZ {
		internal static readonly FSZ C = new FSZ();
	}
	internal sealed class FTM {
		internal static readonly FTM C = new FTM();
	}
	internal sealed class FTP {
		internal static readonly FTP C = new FTP();
	}
	internal sealed class FTT {
		protected internal static readonly FTT C = new FTT();
	}
	internal sealed class FTV {
		internal static readonly FTV C = new FTV();
	}
	internal sealed class FTZ {
		internal static readonly FTZ C = new FTZ();
	}
	internal sealed class FUA {
		protected internal static readonly FUA C = new FUA();
	}
	internal sealed class FUM {
		internal static readonly FUM C = new FUM();
	}
	internal sealed class FUP {
		internal static readonly FUP C = new FUP();
	}
	internal sealed class FUT {
		internal static readonly FUT C = new FUT();
	}
	internal sealed class FUZ {
		internal static readonly FUZ C = new FUZ();
	}
	/// <summary>
	/// FVE holds six erosion kind names as mutable static strings, like FLE. The values are read at
	/// each use, so changing one affects every later lookup that uses it.
	/// </summary>
	public static class FVE {
		/// <summary>
		/// C's value "Erosion" is a prefix of S's value "SpectralErosion" and is contained in every
		/// other value here. A test based on StartsWith, EndsWith or Contains would match more
		/// kinds than an equality test.
		/// </summary>
		public static string C = "Erosion";

		public static string S = "SpectralErosion";

		/// <summary>
		/// E's value "SpectralErosionV2" begins with S's value "SpectralErosion". Only an exact
		/// comparison separates the two.
		/// </summary>
		public static string E = "SpectralErosionV2";

		public static string M = "KriosErosion";

		public static string I = "IntegratedErosion";

		/// <summary>
		/// D adds a sixth value, "ComputeErosion". All six values differ when compared ordinally,
		/// so any of them can serve as a unique key.
		/// </summary>
		public static string D = "ComputeErosion";
	}
	internal sealed class FVM {
		internal static readonly FVM C = new FVM();
	}
	internal sealed class FVP {
		internal static readonly FVP C = new FVP();
	}
	internal sealed class FVT {
		protected internal static readonly FVT C = new FVT();
	}
	internal sealed class FVV {
		internal static readonly FVV C = new FVV();
	}
	internal sealed class FVZ {
		internal static readonly FVZ C = new FVZ();
	}
	internal sealed class FWA {
		internal static readonly FWA C = new FWA();
	}
	internal sealed class FWM {
		internal static readonly FWM C = new FWM();
	}
	internal sealed class FWP {
		internal static readonly FWP C = new FWP();
	}
	internal sealed class FWT {
		internal static readonly FWT C = new FWT();
	}
	internal sealed class FWZ {
		internal static readonly FWZ C = new FWZ();
	}
	/// <summary>
	/// FXA keeps its single instance behind protected internal. It shares this access pattern with
	/// FYA and FUA.
	/// </summary>
	internal sealed class FXA {
		protected internal static readonly FXA C = new FXA();
	}
	internal sealed class FXM {
		internal static readonly FXM C = new FXM();
	}
	internal sealed class FXP {
		internal static readonly FXP C = new FXP();
	}
	internal sealed class FXT {
		internal static readonly FXT C = new FXT();
	}
	internal sealed class FXZ {
		internal static readonly FXZ C = new FXZ();
	}
	internal sealed class FYA {
		protected internal static readonly FYA C = new FYA();
	}
	internal sealed class FYM {
		internal static readonly FYM C = new FYM();
	}
	internal sealed class FYP {
		internal static readonly FYP C = new FYP();
	}
	internal sealed class FYT {
		internal static readonly FYT C = new FYT();
	}
	internal sealed class FYV {
		internal static readonly FYV C = new FYV();
	}
	internal sealed class FYZ {
		internal static readonly FYZ C = new FYZ();
	}
	internal sealed class FZM {
		internal static readonly FZM C = new FZM();
	}
	internal sealed class FZP {
		internal static readonly FZP C = new FZP();
	}
	internal sealed class FZT {
		internal static readonly FZT C = new FZT();
	}
	internal sealed class FZV {
		internal static readonly FZV C = new FZV();
	}
	internal sealed class FZZ {
		internal static readonly FZZ C = new FZZ();
	}
	internal sealed class GAM {
		internal static readonly GAM C = new GAM();
	}
	internal sealed class GAP {
		internal static readonly GAP C = new GAP();
	}
	internal sealed class GAT {
		internal static readonly GAT C = new GAT();
	}
	internal sealed class GAV {
		internal static readonly GAV C = new GAV();
	}

	/// <summary>
	/// GAZ follows a blank line and keeps the usual shape of one sealed class with one internal
	/// instance.
	/// </summary>
	internal sealed class GAZ {
		internal static readonly GAZ C = new GAZ();
	}
	internal sealed class GBA {
		internal static readonly GBA C = new GBA();
	}
	internal sealed class GBM {
		internal static readonly GBM C = new GBM();
	}
	internal sealed class GBP {
		internal static readonly GBP C = new GBP();
	}
	internal sealed class GBT {
		internal static readonly GBT C = new GBT();
	}
	internal sealed class GBZ {
		internal static readonly GBZ C = new GBZ();
	}
	internal sealed class GCM {
		internal static readonly GCM C = new GCM();
	}
	internal sealed class GCP {
		internal static readonly GCP C = new GCP();
	}
	internal sealed class GCT {
		internal static readonly GCT C = new GCT();
	}
	internal sealed class GCV {
		internal static readonly GCV C = new GCV();
	}
	internal sealed class GCZ {
		internal static readonly GCZ C = new GCZ();
	}
	internal sealed class GDM {
		internal static readonly GDM C = new GDM();
	}
	internal sealed class GDP {
		internal static readonly GDP C = new GDP();
	}
	internal sealed class GDT {
		internal static readonly GDT C = new GDT();
	}
	internal sealed class GDV {
		internal static readonly GDV C = new GDV();
	}
	internal sealed class GDZ {
		internal static readonly GDZ C = new GDZ();
	}
	internal sealed class GEM {
		internal static readonly GEM C = new GEM();
	}
	internal sealed class GEP {
		internal static readonly GEP C = new GEP();
	}
	/// <summary>
	/// The class GET is named like the C# contextual keyword get. That word is reserved only inside
	/// property accessors, so it is a valid type name here.
	/// </summary>
	internal sealed class GET {
		internal static readonly GET C = new GET();
	}
	internal sealed class GEV {
		internal static readonly GEV C = new GEV();
	}
	internal sealed class GEZ {
		internal static readonly GEZ C = new GEZ();
	}
	internal sealed class GFA {
		internal static readonly GFA C = new GFA();
	}
	/// <summary>
	/// GFM is the last single-instance class in the namespace. Its C field is created at type
	/// initialization like those of all the classes before it.
	/// </summary>
	internal sealed class GFM {
		internal static readonly GFM C = new GFM();
	}
}
