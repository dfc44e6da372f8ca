/*
 * XmlSerializer model of the DZDPNOdpoved answer document. The root holds one Notifikace, which
 * gathers repeated elements of five notification kinds into arrays. Each kind derives from
 * NotifikaceInfo and adds its own members. The nested classes for Zamestnanec, Zamestnani, Adresa,
 * Lekar and Vychazka are shared between the kinds. XmlElement on an array makes its items repeated
 * sibling elements with no wrapper, and DataType date or time decides how a DateTime member is
 * read.
 */
using System;
using System.Xml.Serialization;

namespace Solvodex.DzdpnOdpoved
{
    /// <summary>
    /// The office's answer to a sick-leave query: the notifications of each kind, with the
    /// members that Database.Import reads.
    /// </summary>
    [XmlRoot("DZDPNOdpoved")]
    public class DZDPNOdpoved
    {
        public Notifikace Notifikace { get; set; }
    }

    public class Notifikace
    {
        /// <summary>
        /// A kind absent from the document leaves its array null, not empty, so code reading it has
        /// to check before iterating.
        /// </summary>
        [XmlElement("VznikSolvodexInfo")]
        public VznikSolvodexInfo[] VznikSolvodexInfo { get; set; }
        [XmlElement("TrvaniSolvodexInfo")]
        public TrvaniSolvodexInfo[] TrvaniSolvodexInfo { get; set; }
        [XmlElement("UkonceniSolvodexInfo")]
        public UkonceniSolvodexInfo[] UkonceniSolvodexInfo { get; set; }
        [XmlElement("StornoSolvodexInfo")]
        public StornoSolvodexInfo[] StornoSolvodexInfo { get; set; }
        [XmlElement("ZmenaSolvodexInfo")]
        public ZmenaSolvodexInfo[] ZmenaSolvodexInfo { get; set; }
    }

    /// <summary>
    /// What every kind of notification carries.
    /// </summary>
    public class NotifikaceInfo
    {
        /// <summary>
        /// These are non-nullable value members, so a missing element leaves 0 or
        /// DateTime.MinValue, which cannot be told apart from a value that was actually sent.
        /// </summary>
        public DateTime DatumVznikuNotifikace { get; set; }
        public long IdNotifikace { get; set; }
        public long CisloRozhodnuti { get; set; }
        public long IdPripadu { get; set; }
        public Zamestnanec Zamestnanec { get; set; }
        public Zamestnani Zamestnani { get; set; }
        public string Poznamka { get; set; }
    }

    /// <summary>
    /// Adds nothing to NotifikaceInfo; only the element name it is read from marks this kind.
    /// </summary>
    public class StornoSolvodexInfo : NotifikaceInfo
    {
    }

    public class UkonceniSolvodexInfo : NotifikaceInfo
    {
        /// <summary>
        /// DataType date reads a date with no time part, so the DateTime lands at midnight.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DatumNeschopenOd { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumNeschopenDo { get; set; }
        public Lekar LekarRozhodl { get; set; }
    }

    public class TrvaniSolvodexInfo : NotifikaceInfo
    {
        [XmlElement(DataType = "date")]
        public DateTime DatumNeschopenOd { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumVystaveniKeDni { get; set; }
        public Lekar LekarPotvrdil { get; set; }
    }

    /// <summary>
    /// ZmenaSolvodexInfo repeats these members instead of deriving from this class, so code
    /// handling both kinds has to treat each type separately.
    /// </summary>
    public class VznikSolvodexInfo : NotifikaceInfo
    {
        public UpresneniNeschopnosti UpresneniNeschopnosti { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumNeschopenOd { get; set; }
        [XmlElement("AdresaMistaPobytu")]
        public Adresa[] AdresaMistaPobytu { get; set; }
        public Lekar LekarVystavil { get; set; }
        [XmlElement("Vychazky")]
        public Vychazka[] Vychazky { get; set; }
    }

    public class ZmenaSolvodexInfo : NotifikaceInfo
    {
        public UpresneniNeschopnosti UpresneniNeschopnosti { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumNeschopenOd { get; set; }
        [XmlElement("AdresaMistaPobytu")]
        public Adresa[] AdresaMistaPobytu { get; set; }
        /// <summary>
        /// Here the element is named Lekar rather than LekarVystavil, because with no XmlElement
        /// name the property name is the element name.
        /// </summary>
        public Lekar Lekar { get; set; }
        [XmlElement("Vychazky")]
        public Vychazka[] Vychazky { get; set; }
        /// <summary>
        /// Each ZmenaAtributu element becomes one string, kept as written.
        /// </summary>
        [XmlElement("ZmenaAtributu")]
        public string[] ZmenaAtributu { get; set; }
    }

    public class Zamestnanec
    {
        public string Jmeno { get; set; }
        public string Prijmeni { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumNarozeni { get; set; }
        public string RodneCislo { get; set; }
    }

    public class Zamestnani
    {
        public string KodDruhuCinnosti { get; set; }
    }

    public class UpresneniNeschopnosti
    {
        /// <summary>
        /// These three members are plain strings; their values are not interpreted here.
        /// </summary>
        public string PracovniUraz { get; set; }
        public string UrazJinaOsoba { get; set; }
        public string AlkoholOmamneLatky { get; set; }
    }

    public class Adresa
    {
        /// <summary>
        /// An address with no DatumAdresaDo element reads that member as DateTime.MinValue.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DatumAdresaOd { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumAdresaDo { get; set; }
        public string Ulice { get; set; }
        public string CisloPopisne { get; set; }
        public string CisloOrientacni { get; set; }
        public string NazevObce { get; set; }
        public string PostovniSmerovaciCislo { get; set; }
        public string KodStatu { get; set; }
    }

    public class Lekar
    {
        public string NazevPzs { get; set; }
        public string JmenoLekare { get; set; }
        /// <summary>
        /// AdresaIcpe reuses Adresa, so it also has the two date members.
        /// </summary>
        public Adresa AdresaIcpe { get; set; }
    }

    public class Vychazka
    {
        [XmlElement(DataType = "date")]
        public DateTime DatumVychazkyOd { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DatumVychazkyDo { get; set; }
        [XmlElement("IntervalVychazek")]
        public IntervalVychazek[] IntervalVychazek { get; set; }
    }

    public class IntervalVychazek
    {
        /// <summary>
        /// DataType time takes only the time of day, so the date part of these DateTime values
        /// carries nothing from the document.
        /// </summary>
        [XmlElement(DataType = "time")]
        public DateTime CasOd { get; set; }
        [XmlElement(DataType = "time")]
        public DateTime CasDo { get; set; }
    }
}
