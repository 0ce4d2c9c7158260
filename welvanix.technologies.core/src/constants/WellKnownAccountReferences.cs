/*
 * Holds a fixed table of well-known security identifier rows and three index constants that point
 * at particular rows of it. Each row pairs a SID pattern string with an isGlobal flag, one of two
 * objectType numbers and a display name fetched by calling ToLanguageString on a numeric resource
 * id. A pattern is either a literal SID or contains [0-9]+ runs, the regular-expression form for
 * one or more digits, so a single row such as S-1-5-21-[0-9]+-[0-9]+-[0-9]+-512 describes that
 * final number under any three-number middle part. The index constants are only correct for the
 * current row order of WellKnownSids.
 */
using System;
using welvanix.technologies.core.data;
using static welvanix.core.framework.extensions.LanguageStringExtension;

namespace welvanix.technologies.core.constants {
    /// <summary>
    /// As a static class, the table is built once during type initialization, before WellKnownSids
    /// is first read. Each ToLanguageString call runs then and its string is stored, and an
    /// exception from any of them surfaces as a TypeInitializationException. Within the table,
    /// fixed rows come before the [0-9]+ rows that share their prefix: S-1-5-80-0 and three full
    /// S-1-5-80 SIDs precede S-1-5-80-[0-9]+, S-1-5-83-0, S-1-5-84-0-0-0-0-0 and S-1-5-90-0 precede
    /// their general forms, and S-1-5-[0-9]+ follows every single-number S-1-5 row.
    /// </summary>
    public static class WellKnownAccountReferences {
        /// <summary>
        /// Zero-based position of the row whose pattern is S-1-1-0 (name resource 11000). Rows 0 to
        /// 2 are S-1-0, S-1-0-0 and S-1-1, so S-1-1-0 is row 3. Inserting or removing any row ahead
        /// of it changes this number.
        /// </summary>
        public const Int32 EveryoneSidIndex = 3;
        /// <summary>
        /// Position of the S-1-5-11 row (name resource 11001). Rows 13 to 24 run from S-1-4 through
        /// S-1-5-10, with the single S-1-5-5-[0-9]+-[0-9]+ row at 19, so S-1-5-11 lands at 25. Any
        /// row added or removed before it moves it.
        /// </summary>
        public const Int32 AuthenticatedUsersSidIndex = 25;
        /// <summary>
        /// Position of the S-1-5-21-[0-9]+-[0-9]+-[0-9]+-513 row (name resource 11038). Rows 26 to
        /// 33 are S-1-5-12 through S-1-5-20, with no S-1-5-16 row, and rows 34 to 39 are the 496,
        /// 497, 498, 500, 502 and 512 domain rows, so 513 falls at 40. All three indexes are const,
        /// so other assemblies compile the number in and must be rebuilt when a recount changes it.
        /// </summary>
        public const Int32 DomainUsersSidIndex = 40;

        /// <summary>
        /// Rows with isGlobal true appear only in the leading block from S-1-0 to S-1-5-18, and
        /// inside that block S-1-5-5-[0-9]+-[0-9]+, S-1-5-9, S-1-5-12 and S-1-5-13 are false. Every
        /// later row is false. Only two objectType numbers are used, and the three rows reached by
        /// the index constants all carry 536871424. Name resource ids are not unique: 11016 serves
        /// S-1-5, S-1-5-19 and S-1-5-[0-9]+, 11116 serves both literal S-1-15-2 rows, and 11117
        /// serves both S-1-15-3 forms, so a name cannot identify a row.
        /// </summary>
        public static readonly WellKnownSidData[] WellKnownSids = {
            new WellKnownSidData(pattern: "S-1-0", isGlobal: true, objectType: 536871168, name: 11002.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-0-0", isGlobal: true, objectType: 536871168, name: 11003.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-1", isGlobal: true, objectType: 536871168, name: 11004.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-1-0", isGlobal: true, objectType:536871424,  name: 11000.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-2", isGlobal: true, objectType: 536871168, name: 11005.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-2-0", isGlobal: true, objectType: 536871168, name: 11006.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-2-1", isGlobal: true, objectType: 536871168, name: 11007.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-3", isGlobal: true, objectType: 536871168,  name: 11011.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-3-0", isGlobal: true, objectType: 536871168, name: 11008.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-3-1", isGlobal: true, objectType: 536871424, name: 11009.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-3-2", isGlobal: true, objectType: 536871168, name: 11012.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-3-3", isGlobal: true, objectType: 536871424, name: 11013.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-3-4", isGlobal: true, objectType: 536871168, name: 11014.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-4", isGlobal: true, objectType: 536871168,  name: 11015.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5", isGlobal: true, objectType: 536871168,  name: 11016.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-1", isGlobal: true, objectType: 536871168,  name: 11017.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-2", isGlobal: true, objectType: 536871168,  name: 11018.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-3", isGlobal: true, objectType: 536871168,  name: 11019.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-4", isGlobal: true, objectType: 536871168,  name: 11020.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-5-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168,  name: 11021.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-6", isGlobal: true, objectType: 536871168,  name: 11022.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-7", isGlobal: true, objectType: 536871168,  name: 11023.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-8", isGlobal: true, objectType: 536871168,  name: 11024.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-9", isGlobal: false, objectType: 536871424, name: 11025.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-10", isGlobal: true, objectType: 536871168, name: 11026.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-11", isGlobal: true, objectType:536871424,  name: 11001.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-12", isGlobal: false, objectType: 536871168, name: 11027.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-13", isGlobal: false, objectType: 536871424, name: 11028.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-14", isGlobal: true, objectType: 536871168, name: 11029.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-15", isGlobal: true, objectType: 536871168, name: 11030.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-17", isGlobal: true, objectType: 536871168, name: 11031.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-18", isGlobal: true, objectType: 536871168, name: 11010.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-19", isGlobal: false, objectType: 536871168, name: 11016.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-20", isGlobal: false, objectType: 536871168, name: 11032.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-0-0-0-496", isGlobal: false, objectType: 536871168, name: 11033.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-0-0-0-497", isGlobal: false, objectType: 536871168, name: 11034.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-498", isGlobal: false, objectType: 536871424, name: 11035.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-500", isGlobal: false, objectType: 536871168, name: 11132.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-502", isGlobal: false, objectType: 536871168, name: 11036.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-512", isGlobal: false, objectType: 536871424, name: 11037.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-513", isGlobal: false, objectType: 536871424, name: 11038.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-514", isGlobal: false, objectType: 536871424, name: 11039.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-515", isGlobal: false, objectType: 536871424, name: 11040.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-516", isGlobal: false, objectType: 536871424, name: 11041.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-517", isGlobal: false, objectType: 536871424, name: 11042.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-518", isGlobal: false, objectType: 536871424, name: 11043.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-519", isGlobal: false, objectType: 536871424, name: 11044.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-520", isGlobal: false, objectType: 536871424, name: 11045.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-521", isGlobal: false, objectType: 536871424, name: 11046.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-522", isGlobal: false, objectType: 536871424, name: 11047.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-525", isGlobal: false, objectType: 536871424, name: 11048.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-526", isGlobal: false, objectType: 536871424, name: 11049.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-527", isGlobal: false, objectType: 536871424, name: 11050.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-553", isGlobal: false, objectType: 536871424, name: 11051.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-571", isGlobal: false, objectType: 536871424, name: 11052.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-21-[0-9]+-[0-9]+-[0-9]+-572", isGlobal: false, objectType: 536871424, name: 11053.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-544", isGlobal: false, objectType: 536871424, name: 11054.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-545", isGlobal: false, objectType: 536871424, name: 11055.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-546", isGlobal: false, objectType: 536871424, name: 11056.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-547", isGlobal: false, objectType: 536871424, name: 11057.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-548", isGlobal: false, objectType: 536871424, name: 11058.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-549", isGlobal: false, objectType: 536871424, name: 11059.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-550", isGlobal: false, objectType: 536871424, name: 11060.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-551", isGlobal: false, objectType: 536871424, name: 11061.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-552", isGlobal: false, objectType: 536871424, name: 11062.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-554", isGlobal: false, objectType: 536871168, name: 11063.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-555", isGlobal: false, objectType: 536871424, name: 11064.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-556", isGlobal: false, objectType: 536871424, name: 11065.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-557", isGlobal: false, objectType: 536871424, name: 11066.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-558", isGlobal: false, objectType: 536871424, name: 11067.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-559", isGlobal: false, objectType: 536871424, name: 11068.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-560", isGlobal: false, objectType: 536871424, name: 11069.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-561", isGlobal: false, objectType: 536871424, name: 11070.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-562", isGlobal: false, objectType: 536871424, name: 11071.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-568", isGlobal: false, objectType: 536871424, name: 11072.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-569", isGlobal: false, objectType: 536871424, name: 11073.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-573", isGlobal: false, objectType: 536871424, name: 11074.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-574", isGlobal: false, objectType: 536871168, name: 11075.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-575", isGlobal: false, objectType: 536871424, name: 11076.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-576", isGlobal: false, objectType: 536871424, name: 11077.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-577", isGlobal: false, objectType: 536871424, name: 11078.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-578", isGlobal: false, objectType: 536871424, name: 11079.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-579", isGlobal: false, objectType: 536871424, name: 11080.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-580", isGlobal: false, objectType: 536871424, name: 11081.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-32-582", isGlobal: false, objectType: 536871424, name: 11082.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-33", isGlobal: false, objectType: 536871168, name: 11083.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-64-10", isGlobal: false, objectType: 536871168, name: 11084.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-64-14", isGlobal: false, objectType: 536871168, name: 11085.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-64-21", isGlobal: false, objectType: 536871168, name: 11086.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-65-1", isGlobal: false, objectType: 536871168, name: 11087.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-80", isGlobal: false, objectType: 536871168, name: 11088.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-80-0", isGlobal: false, objectType: 536871424, name: 11089.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", isGlobal: false, objectType: 536871168, name: 11090.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-80-344959196-2060754871-2302487193-2804545603-1466107430", isGlobal: false, objectType: 536871168, name: 11091.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-80-3880718306-3832830129-1677859214-2598158968-1052248003", isGlobal: false, objectType: 536871168, name: 11092.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-80-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11093.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-82-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11094.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-83-0", isGlobal: false, objectType: 536871424, name: 11095.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-83-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11096.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-84-0-0-0-0-0", isGlobal: false, objectType: 536871424, name: 11097.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-84-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11098.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-85-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11099.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-86-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11100.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-87-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11101.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-88-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11102.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-89-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11103.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-9", isGlobal: false, objectType: 536871424, name: 11104.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-90-0", isGlobal: false, objectType: 536871424, name: 11105.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-90-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11106.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-91-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11107.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-92-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11108.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-96-0-3", isGlobal: false, objectType: 536871168, name: 11109.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-113", isGlobal: false, objectType: 536871168,  name: 11110.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-114", isGlobal: false, objectType: 536871168,  name: 11111.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-1000", isGlobal: false, objectType: 536871168, name: 11112.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-5-[0-9]+", isGlobal: false, objectType: 536871168, name: 11016.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-15-2-1", isGlobal: false, objectType: 536871424, name: 11115.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-15-2-95739096-486727260-2033287795-3853587803-1685597119-444378811-2746676523", isGlobal: false, objectType: 536871168, name: 11116.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-15-2-1430448594-2639229838-973813799-439329657-1197984847-4069167804-1277922394", isGlobal: false, objectType: 536871168, name: 11116.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-15-3-[0-9]+", isGlobal: false, objectType: 536871168, name: 11117.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-15-3-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+-[0-9]+", isGlobal: false, objectType: 536871168, name: 11117.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-0", isGlobal: false, objectType: 536871168, name: 11118.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-4096", isGlobal: false, objectType: 536871168, name: 11119.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-8192", isGlobal: false, objectType: 536871168, name: 11120.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-8448", isGlobal: false, objectType: 536871168, name: 11121.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-12288", isGlobal: false, objectType: 536871168, name: 11122.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-16384", isGlobal: false, objectType: 536871168, name: 11123.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-20480", isGlobal: false, objectType: 536871168, name: 11124.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-16-28672", isGlobal: false, objectType: 536871168, name: 11125.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-18-1", isGlobal: false, objectType: 536871168, name: 11126.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-18-2", isGlobal: false, objectType: 536871168, name: 11127.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-18-3", isGlobal: false, objectType: 536871168, name: 11128.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-18-4", isGlobal: false, objectType: 536871168, name: 11129.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-18-5", isGlobal: false, objectType: 536871168, name: 11130.ToLanguageString()),
            new WellKnownSidData(pattern: "S-1-18-6", isGlobal: false, objectType: 536871168, name: 11131.ToLanguageString())
        };
    }
}
