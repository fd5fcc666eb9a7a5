// Stand-in for the ZUGFeRD library (not served by this machine's package registry): the code
// lists the Gewerbe documents use when writing and reading Cross Industry Invoice XML.
namespace s2industries.ZUGFeRD;

/// <summary>ISO-3166-1-Ländercodes (Alpha-2).</summary>
public enum CountryCodes
{
    AD, AE, AF, AG, AI, AL, AM, AO, AQ, AR, AS, AT, AU, AW, AX, AZ, BA, BB, BD, BE,
    BF, BG, BH, BI, BJ, BL, BM, BN, BO, BQ, BR, BS, BT, BV, BW, BY, BZ, CA, CC, CD,
    CF, CG, CH, CI, CK, CL, CM, CN, CO, CR, CU, CV, CW, CX, CY, CZ, DE, DJ, DK, DM,
    DO, DZ, EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK, FM, FO, FR, GA, GB, GD, GE, GF,
    GG, GH, GI, GL, GM, GN, GP, GQ, GR, GS, GT, GU, GW, GY, HK, HM, HN, HR, HT, HU,
    ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT, JE, JM, JO, JP, KE, KG, KH, KI, KM, KN,
    KP, KR, KW, KY, KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY, MA, MC, MD, ME,
    MF, MG, MH, MK, ML, MM, MN, MO, MP, MQ, MR, MS, MT, MU, MV, MW, MX, MY, MZ, NA,
    NC, NE, NF, NG, NI, NL, NO, NP, NR, NU, NZ, OM, PA, PE, PF, PG, PH, PK, PL, PM,
    PN, PR, PS, PT, PW, PY, QA, RE, RO, RS, RU, RW, SA, SB, SC, SD, SE, SG, SH, SI,
    SJ, SK, SL, SM, SN, SO, SR, SS, ST, SV, SX, SY, SZ, TC, TD, TF, TG, TH, TJ, TK,
    TL, TM, TN, TO, TR, TT, TV, TW, TZ, UA, UG, UM, US, UY, UZ, VA, VC, VE, VG, VI,
    VN, VU, WF, WS, YE, YT, ZA, ZM, ZW,
}

/// <summary>ISO-4217-Währungscodes.</summary>
public enum CurrencyCodes
{
    EUR, CHF, USD, GBP, DKK, SEK, NOK, PLN, CZK, HUF
}

/// <summary>Rechnungsart (UNTDID 1001), der Zahlenwert ist der Code.</summary>
public enum InvoiceType
{
    PartialInvoice = 326,
    Invoice = 380,
    CreditNote = 381,
    Correction = 384
}

/// <summary>Profile; jedes steht für eine Spezifikationskennung (BT-24).</summary>
public enum Profile
{
    Minimum,
    BasicWL,
    Basic,
    Comfort,
    Extended,
    XRechnung1,
    XRechnung
}

/// <summary>Fassung der ZUGFeRD-Spezifikation.</summary>
public enum ZUGFeRDVersion
{
    Version23
}

/// <summary>Steuerart.</summary>
public enum TaxTypes
{
    VAT
}

/// <summary>Umsatzsteuerkategorie (UNTDID 5305).</summary>
public enum TaxCategoryCodes
{
    AE, E, G, K, L, M, O, S, Z
}

/// <summary>Art der Steuerregistrierung: FC Steuernummer, VA USt-IdNr.</summary>
public enum TaxRegistrationSchemeID
{
    FC,
    VA
}

/// <summary>Schema der elektronischen Adresse (EAS); EM ist die E-Mail-Adresse.</summary>
public enum ElectronicAddressSchemeIdentifiers
{
    EM
}

/// <summary>Zahlungsart (UNTDID 4461), der Zahlenwert ist der Code.</summary>
public enum PaymentMeansTypeCodes
{
    SEPACreditTransfer = 58,
    SEPADirectDebit = 59,
    ClearingBetweenPartners = 97
}

/// <summary>Mengeneinheiten (UN/ECE Rec. 20).</summary>
public enum QuantityCodes
{
    ANN, C62, DAY, H87, HUR, KGM, KMT, LS, MIN, MON, MTK, MTR, WEE
}
