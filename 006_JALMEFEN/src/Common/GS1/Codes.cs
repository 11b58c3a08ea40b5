/*
 * Declares GS1 application identifiers as static read-only values: a flat set of root codes, plus
 * nested static classes for length, width, height, area, country, healthcare numbers,
 * company-internal codes, weight and volume. It then gathers the measure codes into per-unit sets
 * such as KilogramCodes and MetreCodes. Each value is built once, when its containing class first
 * initializes, and is then shared by every caller. The unit sets read one root field and several
 * nested-class fields, so that root field's position relative to them matters, while the nested
 * classes initialize on their own.
 */
using System.Collections.Generic;

namespace JALMEFEN.Common.GS1;

/// <summary>
/// Root fields are listed in rising code order from 00 to 90; the grouped families live in the
/// nested classes below.
/// </summary>
public static class Codes
{
	/// <summary>
	/// Each value is given, in order, the identifier as written, a short title, a DataType, a
	/// number equal to the GS1 maximum data length (18 for SSCC, 14 for GTIN), a flag, and then a
	/// description.
	/// </summary>
	public static readonly AI SSCC = new("00", "SSCC", DataType.Numeric, 18, false, "Serial Shipping Container Code (SSCC)");
	public static readonly AI GTIN = new("01", "GTIN", DataType.Numeric, 14, false, "Global Trade Item Number (GTIN)");
	public static readonly AI Content = new("02", "CONTENT", DataType.Numeric, 14, false, "GTIN of contained trade items");
	/// <summary>
	/// The flag is false for the identifiers GS1 gives a predefined length (00 to 02, 11 to 20, 31x
	/// to 36x, 410 to 416) and true for the rest. It is true even where the size is fixed, as with
	/// 422 or 8001, because GS1 expects a separator after those.
	/// </summary>
	public static readonly AI BatchLot = new("10", "BATCH/LOT", DataType.Alphanumeric, 20, true, "Batch or lot number");
	/// <summary>
	/// Six digits hold a YYMMDD date; 11, 12, 13 and 15 to 17 all share this DataType.DateTime
	/// layout and the false flag.
	/// </summary>
	public static readonly AI ProductionDate = new("11", "PROD DATE", DataType.DateTime, 6, false, "Production date (YYMMDD)");
	public static readonly AI DueDate = new("12", "DUE DATE", DataType.DateTime, 6, false, "Due date (YYMMDD)");
	public static readonly AI PackDate = new("13", "PACK DATE", DataType.DateTime, 6, false, "Packaging date (YYMMDD)");
	public static readonly AI BestBeforeDate = new("15", "BEST BEFORE or BEST BY", DataType.DateTime, 6, false, "Best before date (YYMMDD)");
	public static readonly AI SellByDate = new("16", "SELL BY", DataType.DateTime, 6, false, "Sell by date (YYMMDD)");
	public static readonly AI ExpireDate = new("17", "USE BY OR EXPIRY", DataType.DateTime, 6, false, "Expiration date (YYMMDD)");
	public static readonly AI ProductVariant = new("20", "VARIANT", DataType.Numeric, 2, false, "Internal product variant");
	public static readonly AI Serial = new("21", "SERIAL", DataType.Alphanumeric, 20, true, "Serial number");
	public static readonly AI CPV = new("22", "CPV", DataType.Alphanumeric, 29, true, "Consumer product variant");
	/// <summary>
	/// The 24x and 25x identifiers are alphanumerics up to 30, except 242 (numeric, 6), 243 and 254
	/// (20) and 255 (numeric, 25).
	/// </summary>
	public static readonly AI AdditionalID = new("240", "ADDITIONAL ID", DataType.Alphanumeric, 30, true, "Additional product identification assigned by the manufacturer");
	public static readonly AI CustomerPartNumber = new("241", "CUST. PART NO.", DataType.Alphanumeric, 30, true, "Customer part number");
	public static readonly AI MTOVariant = new("242", "MTO VARIANT", DataType.Numeric, 6, true, "Made-to-Order variation number");
	public static readonly AI PCN = new("243", "PCN", DataType.Alphanumeric, 20, true, "Packaging component number");
	public static readonly AI SecondarySerial = new("250", "SECONDARY SERIAL", DataType.Alphanumeric, 30, true, "Secondary serial number");
	public static readonly AI RefToSource = new("251", "REF. TO SOURCE", DataType.Alphanumeric, 30, true, "Reference to source entity");
	public static readonly AI GDTI = new("253", "GDTI", DataType.Alphanumeric, 30, true, "Global Document Type Identifier (GDTI)");
	public static readonly AI GLNExt = new("254", "GLN EXTENSION COMPONENT", DataType.Alphanumeric, 20, true, "GLN extension component");
	public static readonly AI GCN = new("255", "GCN", DataType.Numeric, 25, true, "Global Coupon Number (GCN)");
	/// <summary>
	/// VarCount (30) and Count (37) both allow eight digits but are separate identifiers, one for
	/// variable-measure items and one for pieces inside a logistic unit, so they differ by code and
	/// title, not by size.
	/// </summary>
	public static readonly AI VarCount = new("30", "VAR. COUNT", DataType.Decimal, 8, true, "Variable count of items (variable measure trade item)");
	/// <summary>
	/// In GS1, a trailing n stands for one digit giving the number of decimal places in the
	/// six-digit value. So 3372 is this identifier with two decimals, and the six digits 000150
	/// read as 1.50. The code string keeps the letter n itself.
	/// </summary>
	public static readonly AI KGPerSqrMetre = new("337n", "KG PER m2", DataType.Decimal, 6, false, "Kilograms per square metre");
	public static readonly AI Count = new("37", "COUNT", DataType.Decimal, 8, true, "Count of trade items or trade item pieces contained in a logistic unit");
	public static readonly AI Amount = new("390n", "AMOUNT", DataType.Decimal, 15, true, "Applicable amount payable or Coupon value, local currency");
	/// <summary>
	/// Currency entries allow 18, three more than the 15 of Amount and Price; in GS1 those three
	/// digits hold an ISO currency code ahead of the amount.
	/// </summary>
	public static readonly AI AmountCury = new("391n", "AMOUNT CUR", DataType.Currency, 18, true, "Applicable amount payable with ISO currency code");
	public static readonly AI Price = new("392n", "PRICE", DataType.Decimal, 15, true, "Applicable amount payable, single monetary area (variable measure trade item)");
	public static readonly AI PriceCury = new("393n", "PRICE CUR", DataType.Currency, 18, true, "Applicable amount payable with ISO currency code (variable measure trade item)");
	public static readonly AI PercentOff = new("394n", "PRCNT OFF", DataType.Decimal, 4, true, "Percentage discount of a coupon");
	public static readonly AI OrderNbr = new("400", "ORDER NUMBER", DataType.Alphanumeric, 30, true, "Customer's purchase order number");
	public static readonly AI GINC = new("401", "GINC", DataType.Alphanumeric, 30, true, "Global Identification Number for Consignment (GINC)");
	public static readonly AI GSIN = new("402", "GSIN", DataType.Numeric, 17, true, "Global Shipment Identification Number (GSIN)");
	public static readonly AI Route = new("403", "ROUTE", DataType.Alphanumeric, 30, true, "Routing code");
	/// <summary>
	/// Codes 410 to 416 each take 13 digits, the length of a Global Location Number, and are
	/// preset-length codes, hence the false flag.
	/// </summary>
	public static readonly AI ShipToLocation = new("410", "SHIP TO LOC", DataType.Numeric, 13, false, "Ship to - Deliver to Global Location Number");
	public static readonly AI BillToLocation = new("411", "BILL TO", DataType.Numeric, 13, false, "Bill to - Invoice to Global Location Number");
	public static readonly AI PurchaseFromLocation = new("412", "PURCHASE FROM", DataType.Numeric, 13, false, "Purchased from Global Location Number");

	public static readonly AI ShipForLocation =
		new("413", "SHIP FOR LOC", DataType.Numeric, 13, false, "Ship for - Deliver for - Forward to Global Location Number");

	public static readonly AI LocationNbr = new("414", "LOC No", DataType.Numeric, 13, false, "Identification of a physical location - Global Location Number");
	public static readonly AI PayTo = new("415", "PAY TO", DataType.Numeric, 13, false, "Global Location Number of the invoicing party");
	public static readonly AI ProdOrServiceLocation = new("416", "PROD/SERV LOC", DataType.Numeric, 13, false, "GLN of the production or service location");
	public static readonly AI ShipToPost = new("420", "SHIP TO POST", DataType.Alphanumeric, 20, true, "Ship to - Deliver to postal code within a single postal authority");
	/// <summary>
	/// Code 421 allows 12: in GS1, a three-digit country code followed by up to nine postal code
	/// characters (3 + 9).
	/// </summary>
	public static readonly AI ShipToPostCountry = new("421", "SHIP TO POST COUNTRY", DataType.Alphanumeric, 12, true, "Ship to - Deliver to postal code with ISO country code");
	public static readonly AI NSN = new("7001", "NSN", DataType.Numeric, 13, true, "NATO Stock Number (NSN)");
	public static readonly AI MeatCut = new("7002", "MEAT CUT", DataType.Alphanumeric, 30, true, "UN/ECE meat carcasses and cuts classification");
	/// <summary>
	/// Ten digits here are a YYMMDDHHMM date and time, four more than the six-digit YYMMDD dates
	/// above.
	/// </summary>
	public static readonly AI ExpiryTime = new("7003", "EXPIRY TIME", DataType.DateTime, 10, true, "Expiration date and time");
	public static readonly AI ActivePotency = new("7004", "ACTIVE POTENCY", DataType.Numeric, 4, true, "Active potency");
	public static readonly AI CatchArea = new("7005", "CATCH AREA", DataType.Alphanumeric, 12, true, "Catch area");
	public static readonly AI FirstFreezeDate = new("7006", "FIRST FREEZE DATE", DataType.DateTime, 6, true, "First freeze date");
	/// <summary>
	/// Twelve digits allow two YYMMDD dates, a harvest start and end (6 + 6).
	/// </summary>
	public static readonly AI HarvestDate = new("7007", "HARVEST DATE", DataType.DateTime, 12, true, "Harvest date");
	public static readonly AI AquaticSpecies = new("7008", "AQUATIC SPECIES", DataType.Alphanumeric, 3, true, "Species for fishery purposes");
	public static readonly AI FishingGearType = new("7009", "FISHING GEAR TYPE", DataType.Alphanumeric, 10, true, "Fishing gear type");
	public static readonly AI ProductionMethod = new("7010", "PROD METHOD", DataType.Alphanumeric, 2, true, "Production method");
	public static readonly AI RefurbishmentLot = new("7020", "REFURB LOT", DataType.Alphanumeric, 20, true, "Refurbishment lot ID");
	public static readonly AI FunctionalStatus = new("7021", "FUNC STAT", DataType.Alphanumeric, 20, true, "Functional status");
	public static readonly AI RevisionStatus = new("7022", "REV STAT", DataType.Alphanumeric, 20, true, "Revision status");
	public static readonly AI GIAIofAssembly = new("7023", "GIAI – ASSEMBLY", DataType.Alphanumeric, 30, true, "Global Individual Asset Identifier (GIAI) of an assembly");
	/// <summary>
	/// In GS1, a trailing s is a sequence digit 0 to 9, so 703s covers 7030 to 7039 and 723s covers
	/// 7230 to 7239. These two are the only DataType.List entries here.
	/// </summary>
	public static readonly AI ProcessorNbr = new("703s", "PROCESSOR # s", DataType.List, 30, true, "Number of processor with ISO Country Code");
	public static readonly AI CertificationReference = new("723s", "CERT # s", DataType.List, 30, true, "Certification reference");
	/// <summary>
	/// In GS1, the fourteen digits split into width 4, length 5, core diameter 3, winding direction
	/// 1 and splices 1 (4 + 5 + 3 + 1 + 1 = 14).
	/// </summary>
	public static readonly AI Dimensions = new("8001", "DIMENSIONS", DataType.Numeric, 14, true, "Roll products (width, length, core diameter, direction, splices)");
	public static readonly AI CMT = new("8002", "CMT No", DataType.Alphanumeric, 20, true, "Cellular mobile telephone identifier");
	public static readonly AI GRAI = new("8003", "GRAI", DataType.Alphanumeric, 30, true, "Global Returnable Asset Identifier (GRAI)");
	public static readonly AI GIAI = new("8004", "GIAI", DataType.Alphanumeric, 30, true, "Global Individual Asset Identifier (GIAI)");
	public static readonly AI PricePerUnit = new("8005", "PRICE PER UNIT", DataType.Numeric, 6, true, "Price per unit of measure");
	public static readonly AI ITIP = new("8006", "ITIP or GCTIN", DataType.Numeric, 18, true, "Identification of an individual trade item piece");
	public static readonly AI IBAN = new("8007", "IBAN", DataType.Alphanumeric, 34, true, "International Bank Account Number (IBAN)");
	/// <summary>
	/// Twelve digits allow YYMMDDHH with optional minutes and seconds.
	/// </summary>
	public static readonly AI ProductionTime = new("8008", "PROD TIME", DataType.DateTime, 12, true, "Date and time of production");
	public static readonly AI OPTSEN = new("8009", "OPTSEN", DataType.Alphanumeric, 50, true, "Optically Readable Sensor Indicator");
	public static readonly AI CPID = new("8010", "CPID", DataType.Alphanumeric, 30, true, "Component/Part Identifier (CPID)");
	public static readonly AI CPIDSerial = new("8011", "CPID SERIAL", DataType.Numeric, 12, true, "Component/Part Identifier serial number (CPID SERIAL)");
	public static readonly AI SoftwareVersion = new("8012", "VERSION", DataType.Alphanumeric, 20, true, "Software version");
	public static readonly AI GMN = new("8013", "GMN or BUDI-DI", DataType.Alphanumeric, 30, true, "Global Model Number (GMN)");
	/// <summary>
	/// Codes 8017 and 8018 both take 18 digits, the length of a GSRN, and differ only in whether
	/// the relation is with a provider or a recipient.
	/// </summary>
	public static readonly AI GSRNProvider = new("8017", "GSRN - PROVIDER", DataType.Numeric, 18, true, "Global Service Relation Number to identify the relationship between an organisation offering services and the provider of services");

	public static readonly AI GSRNRecipient = new("8018", "GSRN - RECIPIENT", DataType.Numeric, 18, true,
		"Global Service Relation Number to identify the relationship between an organisation offering services and the recipient of services");

	public static readonly AI SRIN = new("8019", "SRIN", DataType.Numeric, 10, true, "Service Relation Instance Number (SRIN)");
	public static readonly AI PaymentSlipRefNbr = new("8020", "REF No", DataType.Alphanumeric, 25, true, "Payment slip reference number");
	public static readonly AI ITIPContent = new("8026", "ITIP CONTENT", DataType.Numeric, 18, true, "Identification of pieces of a trade item (ITIP) contained in a logistic unit");
	/// <summary>
	/// Codes 8110 and 8112 share the single-dash title, and 90 shares INTERNAL with 91 to 99, so a
	/// title alone does not identify an entry.
	/// </summary>
	public static readonly AI CCI = new("8110", "-", DataType.Alphanumeric, 70, true, "Coupon code identification for use in North America");
	public static readonly AI LoyaltyPoints = new("8111", "POINTS", DataType.Numeric, 4, true, "Loyalty points of a coupon");
	public static readonly AI PositiveOffer = new("8112", "-", DataType.Numeric, 70, true, "Positive offer file coupon code identification for use in North America");
	/// <summary>
	/// Seventy is the largest length among the root entries and is used by 8110, 8112 and 8200;
	/// LoyaltyPoints above allows only four digits.
	/// </summary>
	public static readonly AI ProductURL = new("8200", "PRODUCT URL", DataType.Alphanumeric, 70, true, "Extended Packaging URL");
	public static readonly AI PartnerInfo = new("90", "INTERNAL", DataType.Alphanumeric, 30, true, "Information mutually agreed between trading partners");

	/// <summary>
	/// Unit sets are arrays built once and typed as IEnumerable. Reading Weight.Gross.InKG here
	/// runs that nested class's own static initializer first, so the nested fields are already
	/// assigned at this point.
	/// </summary>
	public static IEnumerable<AI> KilogramCodes { get; } = new[] { Weight.Gross.InKG, Weight.Net.InKG };
	public static IEnumerable<AI> PoundCodes { get; } = new[] { Weight.Gross.InLB, Weight.Net.InLB };
	/// <summary>
	/// Ounces and troy ounces have only a net entry each, since no gross ounce identifier is
	/// declared; the kilogram and pound sets list gross before net.
	/// </summary>
	public static IEnumerable<AI> OunceCodes { get; } = new[] { Weight.Net.InOz };
	public static IEnumerable<AI> TroyOunceCodes { get; } = new[] { Weight.Net.InTroyOz };
	/// <summary>
	/// KGPerSqrMetre is a root field of this same class, and root static initializers run in
	/// textual order, so it must stay above this property. If it were moved below, this array would
	/// hold null.
	/// </summary>
	public static IEnumerable<AI> KilogramPerSqrMetreCodes { get; } = new[] { KGPerSqrMetre };
	/// <summary>
	/// Each linear unit set holds six entries: trade and logistic forms of length, width and
	/// height, in that order. The inch, foot and yard sets repeat the same layout.
	/// </summary>
	public static IEnumerable<AI> MetreCodes { get; } = new[] { Length.InMetres, Length.Logistic.InMetres, Width.InMetres, Width.Logistic.InMetres, Height.InMetres, Height.Logistic.InMetres };
	public static IEnumerable<AI> InchCodes { get; } = new[] { Length.InInches, Length.Logistic.InInches, Width.InInches, Width.Logistic.InInches, Height.InInches, Height.Logistic.InInches };
	public static IEnumerable<AI> FootCodes { get; } = new[] { Length.InFeet, Length.Logistic.InFeet, Width.InFeet, Width.Logistic.InFeet, Height.InFeet, Height.Logistic.InFeet };
	public static IEnumerable<AI> YardCodes { get; } = new[] { Length.InYards, Length.Logistic.InYards, Width.InYards, Width.Logistic.InYards, Height.InYards, Height.Logistic.InYards };
	/// <summary>
	/// Area sets pair each trade entry with its logistic twin, two entries per unit.
	/// </summary>
	public static IEnumerable<AI> SqrMetreCodes { get; } = new[] { Area.InSqrMetres, Area.Logistic.InSqrMetres };
	public static IEnumerable<AI> SqrInchCodes { get; } = new[] { Area.InSqrInches, Area.Logistic.InSqrInches };
	public static IEnumerable<AI> SqrFootCodes { get; } = new[] { Area.InSqrFeet, Area.Logistic.InSqrFeet };
	public static IEnumerable<AI> SqrYardCodes { get; } = new[] { Area.InSqrYards, Area.Logistic.InSqrYards };
	/// <summary>
	/// Volume sets pair Net with Logistic, unlike the weight sets, which pair Gross with Net; each
	/// volume unit set has exactly two entries.
	/// </summary>
	public static IEnumerable<AI> CubicMetreCodes { get; } = new[] { Volume.Net.InCubicMetres, Volume.Logistic.InCubicMetres };
	public static IEnumerable<AI> CubicInchCodes { get; } = new[] { Volume.Net.InCubicInches, Volume.Logistic.InCubicInches };
	public static IEnumerable<AI> CubicFootCodes { get; } = new[] { Volume.Net.InCubicFeet, Volume.Logistic.InCubicFeet };
	public static IEnumerable<AI> CubicYardCodes { get; } = new[] { Volume.Net.InCubicYards, Volume.Logistic.InCubicYards };
	public static IEnumerable<AI> LitreCodes { get; } = new[] { Volume.Net.InLitres, Volume.Logistic.InLitres };
	public static IEnumerable<AI> QuartCodes { get; } = new[] { Volume.Net.InQuarts, Volume.Logistic.InQuarts };
	/// <summary>
	/// Gallons are U.S. gallons only; like quarts, they have one net and one logistic entry.
	/// </summary>
	public static IEnumerable<AI> GallonUSCodes { get; } = new[] { Volume.Net.InGallonsUS, Volume.Logistic.InGallonsUS };

	#region Length

	/// <summary>
	/// Trade lengths use 311n and 321n to 323n, so metric and imperial codes are not contiguous,
	/// and unit membership comes from the sets above rather than from a numeric range.
	/// </summary>
	public static class Length
	{
		public static readonly AI InMetres = new("311n", "LENGTH (m)", DataType.Decimal, 6, false,
			"Length or first dimension, metres (variable measure trade item)");

		public static readonly AI InInches = new("321n", "LENGTH (i)", DataType.Decimal, 6, false,
			"Length or first dimension, inches (variable measure trade item)");

		public static readonly AI InFeet = new("322n", "LENGTH (f)", DataType.Decimal, 6, false,
			"Length or first dimension, feet (variable measure trade item)");

		public static readonly AI InYards = new("323n", "LENGTH (y)", DataType.Decimal, 6, false,
			"Length or first dimension, yards (variable measure trade item)");

		/// <summary>
		/// Logistic reuses the outer field names, so Length.InMetres and Length.Logistic.InMetres
		/// differ only by path. The titles mark the logistic form with ", log" and the descriptions
		/// drop the variable-measure note. The codes here are 331n and 341n to 343n.
		/// </summary>
		public static class Logistic
		{
			public static readonly AI InMetres = new("331n", "LENGTH (m), log", DataType.Decimal, 6, false, "Length or first dimension, metres");
			public static readonly AI InInches = new("341n", "LENGTH (i), log", DataType.Decimal, 6, false, "Length or first dimension, inches");
			public static readonly AI InFeet = new("342n", "LENGTH (f), log", DataType.Decimal, 6, false, "Length or first dimension, feet");
			public static readonly AI InYards = new("343n", "LENGTH (y), log", DataType.Decimal, 6, false, "Length or first dimension, yards");
		}
	}
	#endregion

	#region Width

	/// <summary>
	/// Width follows the Length pattern, with 312n and 324n to 326n, and 332n and 344n to 346n for
	/// the logistic form.
	/// </summary>
	public static class Width
	{
		public static readonly AI InMetres = new("312n", "WIDTH (m)", DataType.Decimal, 6, false,
			"Width, diameter, or second dimension, metres (variable measure trade item)");

		public static readonly AI InInches = new("324n", "WIDTH (i)", DataType.Decimal, 6, false,
			"Width, diameter, or second dimension, inches (variable measure trade item)");

		public static readonly AI InFeet = new("325n", "WIDTH (f)", DataType.Decimal, 6, false,
			"Width, diameter, or second dimension, feet (variable measure trade item)");

		public static readonly AI InYards = new("326n", "WIDTH (y)", DataType.Decimal, 6, false,
			"Width, diameter, or second dimension, yards (variable measure trade item)");

		public static class Logistic
		{
			public static readonly AI InMetres = new("332n", "WIDTH (m), log", DataType.Decimal, 6, false, "Width, diameter, or second dimension, metres");
			public static readonly AI InInches = new("344n", "WIDTH (i), log", DataType.Decimal, 6, false, "Width, diameter, or second dimension, inches");
			public static readonly AI InFeet = new("345n", "WIDTH (f), log", DataType.Decimal, 6, false, "Width, diameter, or second dimension, feet");
			public static readonly AI InYards = new("346n", "WIDTH (y), log", DataType.Decimal, 6, false, "Width, diameter, or second dimension, yards");
		}
	}
	#endregion

	#region Height

	/// <summary>
	/// Height uses 313n and 327n to 329n, and 333n and 347n to 349n for the logistic form.
	/// </summary>
	public static class Height
	{
		public static readonly AI InMetres = new("313n", "HEIGHT (m)", DataType.Decimal, 6, false,
			"Depth, thickness, height, or third dimension, metres (variable measure trade item)");

		public static readonly AI InInches = new("327n", "HEIGHT (i)", DataType.Decimal, 6, false,
			"Depth, thickness, height, or third dimension, inches (variable measure trade item)");

		public static readonly AI InFeet = new("328n", "HEIGHT (f)", DataType.Decimal, 6, false,
			"Depth, thickness, height, or third dimension, feet (variable measure trade item)");

		public static readonly AI InYards = new("329n", "HEIGHT (y)", DataType.Decimal, 6, false,
			"Depth, thickness, height, or third dimension, yards (variable measure trade item)");

		public static class Logistic
		{
			public static readonly AI InMetres = new("333n", "HEIGHT (m), log", DataType.Decimal, 6, false, "Depth, thickness, height, or third dimension, metres");
			public static readonly AI InInches = new("347n", "HEIGHT (i), log", DataType.Decimal, 6, false, "Depth, thickness, height, or third dimension, inches");
			public static readonly AI InFeet = new("348n", "HEIGHT (f), log", DataType.Decimal, 6, false, "Depth, thickness, height, or third dimension, feet");
			public static readonly AI InYards = new("349n", "HEIGHT (y), log", DataType.Decimal, 6, false, "Depth, thickness, height, or third dimension, yards");
		}
	}
	#endregion

	#region Area

	/// <summary>
	/// Area uses 314n and 350n to 352n for trade items and 334n and 353n to 355n for logistic
	/// units, so the imperial trade and logistic codes sit side by side in the 35x block.
	/// </summary>
	public static class Area
	{
		public static readonly AI InSqrMetres = new("314n", "AREA (m2)", DataType.Decimal, 6, false, "Area, square metres (variable measure trade item)");
		public static readonly AI InSqrInches = new("350n", "AREA (i2)", DataType.Decimal, 6, false, "Area, square inches (variable measure trade item)");
		public static readonly AI InSqrFeet = new("351n", "AREA (f2)", DataType.Decimal, 6, false, "Area, square feet (variable measure trade item)");
		public static readonly AI InSqrYards = new("352n", "AREA (y2)", DataType.Decimal, 6, false, "Area, square yards (variable measure trade item)");

		public static class Logistic
		{
			public static readonly AI InSqrMetres = new("334n", "AREA (m2), log", DataType.Decimal, 6, false, "Area, square metres");
			public static readonly AI InSqrInches = new("353n", "AREA (i2), log", DataType.Decimal, 6, false, "Area, square inches");
			public static readonly AI InSqrFeet = new("354n", "AREA (f2), log", DataType.Decimal, 6, false, "Area, square feet");
			public static readonly AI InSqrYards = new("355n", "AREA (y2), log", DataType.Decimal, 6, false, "Area, square yards");
		}
	}
	#endregion

	#region CountryOf

	/// <summary>
	/// Codes 423 and 425 allow 15 digits, room for up to five three-digit country codes (5 × 3),
	/// while 422, 424 and 426 hold a single code in 3. Code 427 is alphanumeric because a
	/// subdivision code can include letters.
	/// </summary>
	public static class CountryOf
	{
		public static readonly AI Origin = new("422", "ORIGIN", DataType.Numeric, 3, true, "Country of origin of a trade item");
		public static readonly AI InitProcessing = new("423", "COUNTRY - INITIAL PROCESS.", DataType.Numeric, 15, true, "Country of initial processing");
		public static readonly AI Processing = new("424", "COUNTRY - PROCESS.", DataType.Numeric, 3, true, "Country of processing");
		public static readonly AI Disassembly = new("425", "COUNTRY - DISASSEMBLY", DataType.Numeric, 15, true, "Country of disassembly");
		public static readonly AI FullProcess = new("426", "COUNTRY - FULL PROCESS", DataType.Numeric, 3, true, "Country covering full process chain");
		public static readonly AI OriginSubdivision = new("427", "ORIGIN SUBDIVISION", DataType.Alphanumeric, 3, true, "Country subdivision of origin");
	}
	#endregion

	#region NHRN

	/// <summary>
	/// The five national reimbursement numbers, 710 to 714, share the same alphanumeric type,
	/// 20-character length and true flag.
	/// </summary>
	public static class NHRN
	{
		public static readonly AI PZN = new("710", "NHRN PZN", DataType.Alphanumeric, 20, true, "National Healthcare Reimbursement Number (NHRN) – Germany PZN");
		public static readonly AI CIP = new("711", "NHRN CIP", DataType.Alphanumeric, 20, true, "National Healthcare Reimbursement Number (NHRN) – France CIP");
		public static readonly AI CN = new("712", "NHRN CN", DataType.Alphanumeric, 20, true, "National Healthcare Reimbursement Number (NHRN) – Spain CN");
		public static readonly AI DRN = new("713", "NHRN DRN", DataType.Alphanumeric, 20, true, "National Healthcare Reimbursement Number (NHRN) – Brasil DRN");
		public static readonly AI AIM = new("714", "NHRN AIM", DataType.Alphanumeric, 20, true, "National Healthcare Reimbursement Number (NHRN) – Portugal AIM");
	}
	#endregion

	#region CompanyInternal

	public class CompanyInternal
	{
		public static readonly AI A = new("91", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI B = new("92", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI C = new("93", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI D = new("94", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI E = new("95", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI F = new("96", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI G = new("97", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI H = new("98", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
		public static readonly AI I = new("99", "INTERNAL", DataType.Alphanumeric, 90, true, "Company internal information");
	}
	#endregion

	#region Weight
	/// <summary>
	/// Net holds the variable-measure trade weights and Gross the logistic ones, whose descriptions
	/// read Logistic weight; the unit sets above draw from both.
	/// </summary>
	public static class Weight
	{
		#region Net
		public static class Net
		{
			public static readonly AI InKG = new("310n", "NET WEIGHT (kg)", DataType.Decimal, 6, false, "Net weight, kilograms (variable measure trade item)");
			public static readonly AI InLB = new("320n", "NET WEIGHT (lb)", DataType.Decimal, 6, false, "Net weight, pounds (variable measure trade item)");
			/// <summary>
			/// 357n sits above 356n, so field order inside these nested classes does not follow
			/// code order; nothing depends on it, since no field here reads another.
			/// </summary>
			public static readonly AI InOz = new("357n", "NET WEIGHT (oz)", DataType.Decimal, 6, false, "Net weight (or volume), ounces (variable measure trade item)");

			public static readonly AI InTroyOz = new("356n", "NET WEIGHT (t)", DataType.Decimal, 6, false, "Net weight, troy ounces (variable measure trade item)");
		}
		#endregion

		#region Gross
		public static class Gross
		{
			/// <summary>
			/// Logistic weights take 330n for kilograms and 340n for pounds, each six digits with
			/// the false flag of the 33x and 34x preset-length blocks.
			/// </summary>
			public static readonly AI InKG = new("330n", "GROSS WEIGHT (kg)", DataType.Decimal, 6, false, "Logistic weight, kilograms");
			public static readonly AI InLB = new("340n", "GROSS WEIGHT (lb)", DataType.Decimal, 6, false, "Logistic weight, pounds");
		}
		#endregion
	}
	#endregion

	#region Volume
	/// <summary>
	/// Net volume uses 315n, 316n, 360n, 361n and 364n to 366n, and Logistic uses 335n, 336n, 362n,
	/// 363n and 367n to 369n, so the quarts and gallons of the two groups interleave in the 36x
	/// block.
	/// </summary>
	public static class Volume
	{
		#region Net
		public static class Net
		{
			public static readonly AI InLitres = new("315n", "NET VOLUME (l)", DataType.Decimal, 6, false, "Net volume, litres (variable measure trade item)");
			public static readonly AI InCubicMetres = new("316n", "NET VOLUME (m3)", DataType.Decimal, 6, false, "Net volume, cubic metres (variable measure trade item)");
			public static readonly AI InQuarts = new("360n", "NET VOLUME (q)", DataType.Decimal, 6, false, "Net volume, quarts (variable measure trade item)");
			public static readonly AI InGallonsUS = new("361n", "NET VOLUME (g)", DataType.Decimal, 6, false, "Net volume, gallons U.S. (variable measure trade item)");
			/// <summary>
			/// The cubic imperial titles drop NET, so the ", log" suffix on the logistic titles is
			/// the only thing in the title that tells net and logistic apart.
			/// </summary>
			public static readonly AI InCubicInches = new("364n", "VOLUME (i3)", DataType.Decimal, 6, false, "Net volume, cubic inches (variable measure trade item)");
			public static readonly AI InCubicFeet = new("365n", "VOLUME (f3)", DataType.Decimal, 6, false, "Net volume, cubic feet (variable measure trade item)");
			public static readonly AI InCubicYards = new("366n", "VOLUME (y3)", DataType.Decimal, 6, false, "Net volume, cubic yards (variable measure trade item)");
		}
		#endregion

		#region Logistic
		public static class Logistic
		{
			public static readonly AI InLitres = new("335n", "VOLUME (l), log", DataType.Decimal, 6, false, "Logistic volume, litres");
			public static readonly AI InCubicMetres = new("336n", "VOLUME (m3), log", DataType.Decimal, 6, false, "Logistic volume, cubic metres");
			public static readonly AI InQuarts = new("362n", "VOLUME (q), log", DataType.Decimal, 6, false, "Logistic volume, quarts");
			public static readonly AI InGallonsUS = new("363n", "VOLUME (g), log", DataType.Decimal, 6, false, "Logistic volume, gallons U.S.");
			public static readonly AI InCubicInches = new("367n", "VOLUME (i3), log", DataType.Decimal, 6, false, "Logistic volume, cubic inches");
			public static readonly AI InCubicFeet = new("368n", "VOLUME (f3), log", DataType.Decimal, 6, false, "Logistic volume, cubic feet");
			public static readonly AI InCubicYards = new("369n", "VOLUME (y3), log", DataType.Decimal, 6, false, "Logistic volume, cubic yards");
		}
		#endregion
	}
	#endregion
}
