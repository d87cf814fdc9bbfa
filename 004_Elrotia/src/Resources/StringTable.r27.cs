/*
 * Gives each id from 1824 through 2178 its own static accessor. Each accessor returns the text
 * held in StringCache under that id and falls back to DecodeAndCache only while that slot still
 * reads null. Every accessor has the same shape: the number in its name, the index it reads and
 * the first argument it passes are one value. The other two arguments chain from one accessor to
 * the next: each call's second value plus its third equals the next call's second. Across these
 * 355 accessors the chain starts at 64080 and ends at 77426, and all shared state lives in
 * StringCache.
 */
namespace Resources
{
    internal partial class StringTable
    {
        /// <summary>
        /// The ?? operator evaluates its right side only when StringCache[1824] is null, so
        /// DecodeAndCache runs on a request that finds the slot empty and is skipped once it holds
        /// a string. The first argument must stay equal to the index read. If the two drifted
        /// apart, the method would read one slot while the text was cached under another, and it
        /// would decode on every call. Worked chain: 64080 + 31 = 64111, the second value passed by
        /// GetString1825.
        /// </summary>
        public static string GetString1824() { return StringCache[1824] ?? DecodeAndCache(1824, 64080, 31); }
        /// <summary>
        /// The method is declared public, but it is reachable only from its own assembly because
        /// the enclosing class is internal. Being static, it needs no instance, and every caller
        /// reads and fills the same StringCache slot for id 1825. The chain holds here too: 64111 +
        /// 23 = 64134, which GetString1826 passes as its second value.
        /// </summary>
        public static string GetString1825() { return StringCache[1825] ?? DecodeAndCache(1825, 64111, 23); }
        /// <summary>
        /// The null check and the call to DecodeAndCache are two separate steps with no lock
        /// between them in this method. Two threads that both read null for id 1826 before either
        /// result is stored will therefore each call DecodeAndCache with the same three values.
        /// Here 64134 + 20 = 64154.
        /// </summary>
        public static string GetString1826() { return StringCache[1826] ?? DecodeAndCache(1826, 64134, 20); }
        public static string GetString1827() { return StringCache[1827] ?? DecodeAndCache(1827, 64154, 31); }
        /// <summary>
        /// This is one of the longer entries: 64185 + 112 = 64297, exactly the second value of
        /// GetString1829. A long entry pushes every later second value up by its full third value,
        /// with no gap or padding left between neighbours.
        /// </summary>
        public static string GetString1828() { return StringCache[1828] ?? DecodeAndCache(1828, 64185, 112); }
        public static string GetString1829() { return StringCache[1829] ?? DecodeAndCache(1829, 64297, 17); }
        /// <summary>
        /// The accessor itself assigns nothing. If DecodeAndCache throws, the exception leaves this
        /// method, and a later call tries the decode again as long as the slot still reads null.
        /// Chain: 64314 + 9 = 64323.
        /// </summary>
        public static string GetString1830() { return StringCache[1830] ?? DecodeAndCache(1830, 64314, 9); }
        public static string GetString1831() { return StringCache[1831] ?? DecodeAndCache(1831, 64323, 15); }
        public static string GetString1832() { return StringCache[1832] ?? DecodeAndCache(1832, 64338, 18); }
        public static string GetString1833() { return StringCache[1833] ?? DecodeAndCache(1833, 64356, 19); }
        /// <summary>
        /// Here 64375 + 101 = 64476 becomes the start of GetString1835. Any edit to one of these
        /// third values has to shift every following second value by the same difference, or
        /// neighbouring ranges would overlap or leave a hole.
        /// </summary>
        public static string GetString1834() { return StringCache[1834] ?? DecodeAndCache(1834, 64375, 101); }
        public static string GetString1835() { return StringCache[1835] ?? DecodeAndCache(1835, 64476, 28); }
        public static string GetString1836() { return StringCache[1836] ?? DecodeAndCache(1836, 64504, 126); }
        public static string GetString1837() { return StringCache[1837] ?? DecodeAndCache(1837, 64630, 17); }
        public static string GetString1838() { return StringCache[1838] ?? DecodeAndCache(1838, 64647, 74); }
        /// <summary>
        /// GetString1839 and GetString1840 both pass 12 as their third value, but their second
        /// values differ: 64721 and then 64733 = 64721 + 12. They cover distinct ranges and keep
        /// separate cache slots, so a shared third value says nothing about whether the two results
        /// match.
        /// </summary>
        public static string GetString1839() { return StringCache[1839] ?? DecodeAndCache(1839, 64721, 12); }
        public static string GetString1840() { return StringCache[1840] ?? DecodeAndCache(1840, 64733, 12); }
        public static string GetString1841() { return StringCache[1841] ?? DecodeAndCache(1841, 64745, 30); }
        public static string GetString1842() { return StringCache[1842] ?? DecodeAndCache(1842, 64775, 91); }
        public static string GetString1843() { return StringCache[1843] ?? DecodeAndCache(1843, 64866, 8); }
        public static string GetString1844() { return StringCache[1844] ?? DecodeAndCache(1844, 64874, 23); }
        /// <summary>
        /// This is a short entry: 64897 + 3 = 64900, the second value of GetString1846. Short and
        /// long entries are treated identically, and only the arithmetic of the chain links them.
        /// </summary>
        public static string GetString1845() { return StringCache[1845] ?? DecodeAndCache(1845, 64897, 3); }
        public static string GetString1846() { return StringCache[1846] ?? DecodeAndCache(1846, 64900, 17); }
        public static string GetString1847() { return StringCache[1847] ?? DecodeAndCache(1847, 64917, 16); }
        public static string GetString1848() { return StringCache[1848] ?? DecodeAndCache(1848, 64933, 60); }
        public static string GetString1849() { return StringCache[1849] ?? DecodeAndCache(1849, 64993, 32); }
        public static string GetString1850() { return StringCache[1850] ?? DecodeAndCache(1850, 65025, 52); }
        public static string GetString1851() { return StringCache[1851] ?? DecodeAndCache(1851, 65077, 107); }
        public static string GetString1852() { return StringCache[1852] ?? DecodeAndCache(1852, 65184, 31); }
        public static string GetString1853() { return StringCache[1853] ?? DecodeAndCache(1853, 65215, 4); }
        /// <summary>
        /// Here 65219 + 207 = 65426. If 207 were changed to 210, GetString1855 would have to start
        /// at 65429 and every later accessor would move up by 3, ending the chain at 77429 instead
        /// of 77426.
        /// </summary>
        public static string GetString1854() { return StringCache[1854] ?? DecodeAndCache(1854, 65219, 207); }
        public static string GetString1855() { return StringCache[1855] ?? DecodeAndCache(1855, 65426, 29); }
        public static string GetString1856() { return StringCache[1856] ?? DecodeAndCache(1856, 65455, 122); }
        public static string GetString1857() { return StringCache[1857] ?? DecodeAndCache(1857, 65577, 41); }
        public static string GetString1858() { return StringCache[1858] ?? DecodeAndCache(1858, 65618, 47); }
        public static string GetString1859() { return StringCache[1859] ?? DecodeAndCache(1859, 65665, 12); }
        public static string GetString1860() { return StringCache[1860] ?? DecodeAndCache(1860, 65677, 43); }
        public static string GetString1861() { return StringCache[1861] ?? DecodeAndCache(1861, 65720, 103); }
        public static string GetString1862() { return StringCache[1862] ?? DecodeAndCache(1862, 65823, 87); }
        public static string GetString1863() { return StringCache[1863] ?? DecodeAndCache(1863, 65910, 25); }
        public static string GetString1864() { return StringCache[1864] ?? DecodeAndCache(1864, 65935, 13); }
        public static string GetString1865() { return StringCache[1865] ?? DecodeAndCache(1865, 65948, 30); }
        public static string GetString1866() { return StringCache[1866] ?? DecodeAndCache(1866, 65978, 12); }
        public static string GetString1867() { return StringCache[1867] ?? DecodeAndCache(1867, 65990, 22); }
        /// <summary>
        /// This is one of the longer entries: 66012 + 143 = 66155, the second value of
        /// GetString1869. Each accessor carries its own three literals, so its result depends on
        /// nothing but those values and StringCache.
        /// </summary>
        public static string GetString1868() { return StringCache[1868] ?? DecodeAndCache(1868, 66012, 143); }
        public static string GetString1869() { return StringCache[1869] ?? DecodeAndCache(1869, 66155, 43); }
        public static string GetString1870() { return StringCache[1870] ?? DecodeAndCache(1870, 66198, 4); }
        public static string GetString1871() { return StringCache[1871] ?? DecodeAndCache(1871, 66202, 40); }
        public static string GetString1872() { return StringCache[1872] ?? DecodeAndCache(1872, 66242, 14); }
        public static string GetString1873() { return StringCache[1873] ?? DecodeAndCache(1873, 66256, 22); }
        public static string GetString1874() { return StringCache[1874] ?? DecodeAndCache(1874, 66278, 20); }
        public static string GetString1875() { return StringCache[1875] ?? DecodeAndCache(1875, 66298, 85); }
        public static string GetString1876() { return StringCache[1876] ?? DecodeAndCache(1876, 66383, 12); }
        public static string GetString1877() { return StringCache[1877] ?? DecodeAndCache(1877, 66395, 23); }
        public static string GetString1878() { return StringCache[1878] ?? DecodeAndCache(1878, 66418, 109); }
        public static string GetString1879() { return StringCache[1879] ?? DecodeAndCache(1879, 66527, 18); }
        public static string GetString1880() { return StringCache[1880] ?? DecodeAndCache(1880, 66545, 15); }
        public static string GetString1881() { return StringCache[1881] ?? DecodeAndCache(1881, 66560, 33); }
        /// <summary>
        /// The third value here is 1, so the next second value is just one higher: 66593 + 1 =
        /// 66594, as GetString1883 passes. The length of a range sets nothing about how the
        /// accessor behaves.
        /// </summary>
        public static string GetString1882() { return StringCache[1882] ?? DecodeAndCache(1882, 66593, 1); }
        public static string GetString1883() { return StringCache[1883] ?? DecodeAndCache(1883, 66594, 72); }
        public static string GetString1884() { return StringCache[1884] ?? DecodeAndCache(1884, 66666, 25); }
        public static string GetString1885() { return StringCache[1885] ?? DecodeAndCache(1885, 66691, 73); }
        public static string GetString1886() { return StringCache[1886] ?? DecodeAndCache(1886, 66764, 34); }
        public static string GetString1887() { return StringCache[1887] ?? DecodeAndCache(1887, 66798, 79); }
        public static string GetString1888() { return StringCache[1888] ?? DecodeAndCache(1888, 66877, 15); }
        public static string GetString1889() { return StringCache[1889] ?? DecodeAndCache(1889, 66892, 13); }
        public static string GetString1890() { return StringCache[1890] ?? DecodeAndCache(1890, 66905, 56); }
        public static string GetString1891() { return StringCache[1891] ?? DecodeAndCache(1891, 66961, 74); }
        public static string GetString1892() { return StringCache[1892] ?? DecodeAndCache(1892, 67035, 34); }
        public static string GetString1893() { return StringCache[1893] ?? DecodeAndCache(1893, 67069, 14); }
        public static string GetString1894() { return StringCache[1894] ?? DecodeAndCache(1894, 67083, 12); }
        public static string GetString1895() { return StringCache[1895] ?? DecodeAndCache(1895, 67095, 130); }
        public static string GetString1896() { return StringCache[1896] ?? DecodeAndCache(1896, 67225, 10); }
        public static string GetString1897() { return StringCache[1897] ?? DecodeAndCache(1897, 67235, 73); }
        public static string GetString1898() { return StringCache[1898] ?? DecodeAndCache(1898, 67308, 18); }
        /// <summary>
        /// Here 67326 + 151 = 67477, which GetString1900 passes next. The 151 shifts every later
        /// start in the same way a short entry would, only by more.
        /// </summary>
        public static string GetString1899() { return StringCache[1899] ?? DecodeAndCache(1899, 67326, 151); }
        public static string GetString1900() { return StringCache[1900] ?? DecodeAndCache(1900, 67477, 12); }
        /// <summary>
        /// This is one of the largest third values in the set: 67489 + 282 = 67771, the second
        /// value of GetString1902. After the first request, the cost of this decode is not paid
        /// again while the slot stays filled.
        /// </summary>
        public static string GetString1901() { return StringCache[1901] ?? DecodeAndCache(1901, 67489, 282); }
        public static string GetString1902() { return StringCache[1902] ?? DecodeAndCache(1902, 67771, 12); }
        public static string GetString1903() { return StringCache[1903] ?? DecodeAndCache(1903, 67783, 144); }
        public static string GetString1904() { return StringCache[1904] ?? DecodeAndCache(1904, 67927, 14); }
        public static string GetString1905() { return StringCache[1905] ?? DecodeAndCache(1905, 67941, 5); }
        public static string GetString1906() { return StringCache[1906] ?? DecodeAndCache(1906, 67946, 8); }
        public static string GetString1907() { return StringCache[1907] ?? DecodeAndCache(1907, 67954, 22); }
        public static string GetString1908() { return StringCache[1908] ?? DecodeAndCache(1908, 67976, 14); }
        public static string GetString1909() { return StringCache[1909] ?? DecodeAndCache(1909, 67990, 19); }
        public static string GetString1910() { return StringCache[1910] ?? DecodeAndCache(1910, 68009, 23); }
        public static string GetString1911() { return StringCache[1911] ?? DecodeAndCache(1911, 68032, 31); }
        public static string GetString1912() { return StringCache[1912] ?? DecodeAndCache(1912, 68063, 21); }
        public static string GetString1913() { return StringCache[1913] ?? DecodeAndCache(1913, 68084, 53); }
        public static string GetString1914() { return StringCache[1914] ?? DecodeAndCache(1914, 68137, 14); }
        public static string GetString1915() { return StringCache[1915] ?? DecodeAndCache(1915, 68151, 29); }
        public static string GetString1916() { return StringCache[1916] ?? DecodeAndCache(1916, 68180, 13); }
        public static string GetString1917() { return StringCache[1917] ?? DecodeAndCache(1917, 68193, 36); }
        /// <summary>
        /// The chain continues without a break: 68229 + 15 = 68244. Adding a new accessor in the
        /// middle of the chain would push every later second value up by the new third value.
        /// </summary>
        public static string GetString1918() { return StringCache[1918] ?? DecodeAndCache(1918, 68229, 15); }
        public static string GetString1919() { return StringCache[1919] ?? DecodeAndCache(1919, 68244, 32); }
        public static string GetString1920() { return StringCache[1920] ?? DecodeAndCache(1920, 68276, 22); }
        public static string GetString1921() { return StringCache[1921] ?? DecodeAndCache(1921, 68298, 8); }
        public static string GetString1922() { return StringCache[1922] ?? DecodeAndCache(1922, 68306, 23); }
        public static string GetString1923() { return StringCache[1923] ?? DecodeAndCache(1923, 68329, 14); }
        public static string GetString1924() { return StringCache[1924] ?? DecodeAndCache(1924, 68343, 10); }
        public static string GetString1925() { return StringCache[1925] ?? DecodeAndCache(1925, 68353, 18); }
        public static string GetString1926() { return StringCache[1926] ?? DecodeAndCache(1926, 68371, 22); }
        public static string GetString1927() { return StringCache[1927] ?? DecodeAndCache(1927, 68393, 14); }
        public static string GetString1928() { return StringCache[1928] ?? DecodeAndCache(1928, 68407, 31); }
        public static string GetString1929() { return StringCache[1929] ?? DecodeAndCache(1929, 68438, 123); }
        public static string GetString1930() { return StringCache[1930] ?? DecodeAndCache(1930, 68561, 19); }
        public static string GetString1931() { return StringCache[1931] ?? DecodeAndCache(1931, 68580, 101); }
        public static string GetString1932() { return StringCache[1932] ?? DecodeAndCache(1932, 68681, 21); }
        public static string GetString1933() { return StringCache[1933] ?? DecodeAndCache(1933, 68702, 31); }
        public static string GetString1934() { return StringCache[1934] ?? DecodeAndCache(1934, 68733, 152); }
        public static string GetString1935() { return StringCache[1935] ?? DecodeAndCache(1935, 68885, 5); }
        public static string GetString1936() { return StringCache[1936] ?? DecodeAndCache(1936, 68890, 16); }
        /// <summary>
        /// Here 68906 + 247 = 69153, the start of GetString1938. Among these accessors only the
        /// ones for 1901, 2076 and this one pass a third value above 240.
        /// </summary>
        public static string GetString1937() { return StringCache[1937] ?? DecodeAndCache(1937, 68906, 247); }
        public static string GetString1938() { return StringCache[1938] ?? DecodeAndCache(1938, 69153, 16); }
        public static string GetString1939() { return StringCache[1939] ?? DecodeAndCache(1939, 69169, 93); }
        public static string GetString1940() { return StringCache[1940] ?? DecodeAndCache(1940, 69262, 19); }
        public static string GetString1941() { return StringCache[1941] ?? DecodeAndCache(1941, 69281, 23); }
        public static string GetString1942() { return StringCache[1942] ?? DecodeAndCache(1942, 69304, 15); }
        /// <summary>
        /// This is a two-unit entry: 69319 + 2 = 69321, the second value of GetString1944.
        /// GetString1958 has the same size at a different start, 69693 + 2 = 69695.
        /// </summary>
        public static string GetString1943() { return StringCache[1943] ?? DecodeAndCache(1943, 69319, 2); }
        public static string GetString1944() { return StringCache[1944] ?? DecodeAndCache(1944, 69321, 14); }
        public static string GetString1945() { return StringCache[1945] ?? DecodeAndCache(1945, 69335, 19); }
        public static string GetString1946() { return StringCache[1946] ?? DecodeAndCache(1946, 69354, 15); }
        public static string GetString1947() { return StringCache[1947] ?? DecodeAndCache(1947, 69369, 23); }
        public static string GetString1948() { return StringCache[1948] ?? DecodeAndCache(1948, 69392, 30); }
        public static string GetString1949() { return StringCache[1949] ?? DecodeAndCache(1949, 69422, 18); }
        public static string GetString1950() { return StringCache[1950] ?? DecodeAndCache(1950, 69440, 99); }
        public static string GetString1951() { return StringCache[1951] ?? DecodeAndCache(1951, 69539, 18); }
        public static string GetString1952() { return StringCache[1952] ?? DecodeAndCache(1952, 69557, 41); }
        public static string GetString1953() { return StringCache[1953] ?? DecodeAndCache(1953, 69598, 42); }
        public static string GetString1954() { return StringCache[1954] ?? DecodeAndCache(1954, 69640, 27); }
        public static string GetString1955() { return StringCache[1955] ?? DecodeAndCache(1955, 69667, 5); }
        public static string GetString1956() { return StringCache[1956] ?? DecodeAndCache(1956, 69672, 4); }
        public static string GetString1957() { return StringCache[1957] ?? DecodeAndCache(1957, 69676, 17); }
        public static string GetString1958() { return StringCache[1958] ?? DecodeAndCache(1958, 69693, 2); }
        public static string GetString1959() { return StringCache[1959] ?? DecodeAndCache(1959, 69695, 19); }
        public static string GetString1960() { return StringCache[1960] ?? DecodeAndCache(1960, 69714, 62); }
        public static string GetString1961() { return StringCache[1961] ?? DecodeAndCache(1961, 69776, 12); }
        public static string GetString1962() { return StringCache[1962] ?? DecodeAndCache(1962, 69788, 24); }
        public static string GetString1963() { return StringCache[1963] ?? DecodeAndCache(1963, 69812, 20); }
        public static string GetString1964() { return StringCache[1964] ?? DecodeAndCache(1964, 69832, 12); }
        public static string GetString1965() { return StringCache[1965] ?? DecodeAndCache(1965, 69844, 21); }
        public static string GetString1966() { return StringCache[1966] ?? DecodeAndCache(1966, 69865, 32); }
        public static string GetString1967() { return StringCache[1967] ?? DecodeAndCache(1967, 69897, 27); }
        public static string GetString1968() { return StringCache[1968] ?? DecodeAndCache(1968, 69924, 15); }
        /// <summary>
        /// This starts a run of eight very short entries, ids 1969 to 1976, with third values 3, 1,
        /// 2, 3, 2, 1, 2 and 3. Together these sum to 17, and 69939 + 17 = 69956, the second value
        /// of GetString1977. Each id still has its own slot and its own decode on first request.
        /// </summary>
        public static string GetString1969() { return StringCache[1969] ?? DecodeAndCache(1969, 69939, 3); }
        public static string GetString1970() { return StringCache[1970] ?? DecodeAndCache(1970, 69942, 1); }
        public static string GetString1971() { return StringCache[1971] ?? DecodeAndCache(1971, 69943, 2); }
        public static string GetString1972() { return StringCache[1972] ?? DecodeAndCache(1972, 69945, 3); }
        public static string GetString1973() { return StringCache[1973] ?? DecodeAndCache(1973, 69948, 2); }
        public static string GetString1974() { return StringCache[1974] ?? DecodeAndCache(1974, 69950, 1); }
        public static string GetString1975() { return StringCache[1975] ?? DecodeAndCache(1975, 69951, 2); }
        public static string GetString1976() { return StringCache[1976] ?? DecodeAndCache(1976, 69953, 3); }
        public static string GetString1977() { return StringCache[1977] ?? DecodeAndCache(1977, 69956, 35); }
        public static string GetString1978() { return StringCache[1978] ?? DecodeAndCache(1978, 69991, 10); }
        public static string GetString1979() { return StringCache[1979] ?? DecodeAndCache(1979, 70001, 42); }
        public static string GetString1980() { return StringCache[1980] ?? DecodeAndCache(1980, 70043, 44); }
        public static string GetString1981() { return StringCache[1981] ?? DecodeAndCache(1981, 70087, 12); }
        public static string GetString1982() { return StringCache[1982] ?? DecodeAndCache(1982, 70099, 42); }
        public static string GetString1983() { return StringCache[1983] ?? DecodeAndCache(1983, 70141, 13); }
        public static string GetString1984() { return StringCache[1984] ?? DecodeAndCache(1984, 70154, 19); }
        public static string GetString1985() { return StringCache[1985] ?? DecodeAndCache(1985, 70173, 14); }
        public static string GetString1986() { return StringCache[1986] ?? DecodeAndCache(1986, 70187, 32); }
        public static string GetString1987() { return StringCache[1987] ?? DecodeAndCache(1987, 70219, 13); }
        public static string GetString1988() { return StringCache[1988] ?? DecodeAndCache(1988, 70232, 25); }
        public static string GetString1989() { return StringCache[1989] ?? DecodeAndCache(1989, 70257, 10); }
        public static string GetString1990() { return StringCache[1990] ?? DecodeAndCache(1990, 70267, 44); }
        public static string GetString1991() { return StringCache[1991] ?? DecodeAndCache(1991, 70311, 10); }
        public static string GetString1992() { return StringCache[1992] ?? DecodeAndCache(1992, 70321, 41); }
        public static string GetString1993() { return StringCache[1993] ?? DecodeAndCache(1993, 70362, 13); }
        public static string GetString1994() { return StringCache[1994] ?? DecodeAndCache(1994, 70375, 29); }
        public static string GetString1995() { return StringCache[1995] ?? DecodeAndCache(1995, 70404, 14); }
        public static string GetString1996() { return StringCache[1996] ?? DecodeAndCache(1996, 70418, 48); }
        public static string GetString1997() { return StringCache[1997] ?? DecodeAndCache(1997, 70466, 8); }
        public static string GetString1998() { return StringCache[1998] ?? DecodeAndCache(1998, 70474, 33); }
        public static string GetString1999() { return StringCache[1999] ?? DecodeAndCache(1999, 70507, 46); }
        /// <summary>
        /// GetString2000 and GetString2001 both pass 19: 70553 + 19 = 70572 and 70572 + 19 = 70591.
        /// The ranges are adjacent and do not overlap.
        /// </summary>
        public static string GetString2000() { return StringCache[2000] ?? DecodeAndCache(2000, 70553, 19); }
        public static string GetString2001() { return StringCache[2001] ?? DecodeAndCache(2001, 70572, 19); }
        public static string GetString2002() { return StringCache[2002] ?? DecodeAndCache(2002, 70591, 9); }
        public static string GetString2003() { return StringCache[2003] ?? DecodeAndCache(2003, 70600, 5); }
        public static string GetString2004() { return StringCache[2004] ?? DecodeAndCache(2004, 70605, 8); }
        public static string GetString2005() { return StringCache[2005] ?? DecodeAndCache(2005, 70613, 40); }
        public static string GetString2006() { return StringCache[2006] ?? DecodeAndCache(2006, 70653, 12); }
        public static string GetString2007() { return StringCache[2007] ?? DecodeAndCache(2007, 70665, 27); }
        public static string GetString2008() { return StringCache[2008] ?? DecodeAndCache(2008, 70692, 9); }
        public static string GetString2009() { return StringCache[2009] ?? DecodeAndCache(2009, 70701, 27); }
        public static string GetString2010() { return StringCache[2010] ?? DecodeAndCache(2010, 70728, 9); }
        public static string GetString2011() { return StringCache[2011] ?? DecodeAndCache(2011, 70737, 28); }
        public static string GetString2012() { return StringCache[2012] ?? DecodeAndCache(2012, 70765, 10); }
        public static string GetString2013() { return StringCache[2013] ?? DecodeAndCache(2013, 70775, 13); }
        public static string GetString2014() { return StringCache[2014] ?? DecodeAndCache(2014, 70788, 10); }
        public static string GetString2015() { return StringCache[2015] ?? DecodeAndCache(2015, 70798, 33); }
        public static string GetString2016() { return StringCache[2016] ?? DecodeAndCache(2016, 70831, 17); }
        public static string GetString2017() { return StringCache[2017] ?? DecodeAndCache(2017, 70848, 41); }
        public static string GetString2018() { return StringCache[2018] ?? DecodeAndCache(2018, 70889, 37); }
        public static string GetString2019() { return StringCache[2019] ?? DecodeAndCache(2019, 70926, 12); }
        public static string GetString2020() { return StringCache[2020] ?? DecodeAndCache(2020, 70938, 24); }
        public static string GetString2021() { return StringCache[2021] ?? DecodeAndCache(2021, 70962, 7); }
        public static string GetString2022() { return StringCache[2022] ?? DecodeAndCache(2022, 70969, 3); }
        public static string GetString2023() { return StringCache[2023] ?? DecodeAndCache(2023, 70972, 6); }
        public static string GetString2024() { return StringCache[2024] ?? DecodeAndCache(2024, 70978, 5); }
        public static string GetString2025() { return StringCache[2025] ?? DecodeAndCache(2025, 70983, 8); }
        public static string GetString2026() { return StringCache[2026] ?? DecodeAndCache(2026, 70991, 31); }
        public static string GetString2027() { return StringCache[2027] ?? DecodeAndCache(2027, 71022, 14); }
        public static string GetString2028() { return StringCache[2028] ?? DecodeAndCache(2028, 71036, 51); }
        public static string GetString2029() { return StringCache[2029] ?? DecodeAndCache(2029, 71087, 14); }
        public static string GetString2030() { return StringCache[2030] ?? DecodeAndCache(2030, 71101, 10); }
        public static string GetString2031() { return StringCache[2031] ?? DecodeAndCache(2031, 71111, 29); }
        public static string GetString2032() { return StringCache[2032] ?? DecodeAndCache(2032, 71140, 24); }
        public static string GetString2033() { return StringCache[2033] ?? DecodeAndCache(2033, 71164, 17); }
        /// <summary>
        /// This is another one-unit entry: 71181 + 1 = 71182, which GetString2035 passes as its
        /// second value.
        /// </summary>
        public static string GetString2034() { return StringCache[2034] ?? DecodeAndCache(2034, 71181, 1); }
        public static string GetString2035() { return StringCache[2035] ?? DecodeAndCache(2035, 71182, 50); }
        public static string GetString2036() { return StringCache[2036] ?? DecodeAndCache(2036, 71232, 130); }
        public static string GetString2037() { return StringCache[2037] ?? DecodeAndCache(2037, 71362, 75); }
        public static string GetString2038() { return StringCache[2038] ?? DecodeAndCache(2038, 71437, 44); }
        public static string GetString2039() { return StringCache[2039] ?? DecodeAndCache(2039, 71481, 34); }
        public static string GetString2040() { return StringCache[2040] ?? DecodeAndCache(2040, 71515, 23); }
        public static string GetString2041() { return StringCache[2041] ?? DecodeAndCache(2041, 71538, 10); }
        /// <summary>
        /// Here 71548 + 193 = 71741, the start of GetString2043.
        /// </summary>
        public static string GetString2042() { return StringCache[2042] ?? DecodeAndCache(2042, 71548, 193); }
        public static string GetString2043() { return StringCache[2043] ?? DecodeAndCache(2043, 71741, 45); }
        public static string GetString2044() { return StringCache[2044] ?? DecodeAndCache(2044, 71786, 22); }
        public static string GetString2045() { return StringCache[2045] ?? DecodeAndCache(2045, 71808, 15); }
        public static string GetString2046() { return StringCache[2046] ?? DecodeAndCache(2046, 71823, 3); }
        public static string GetString2047() { return StringCache[2047] ?? DecodeAndCache(2047, 71826, 66); }
        /// <summary>
        /// GetString2048 and GetString2049 both pass 6, at 71892 and 71898 = 71892 + 6. The next
        /// start is 71898 + 6 = 71904.
        /// </summary>
        public static string GetString2048() { return StringCache[2048] ?? DecodeAndCache(2048, 71892, 6); }
        public static string GetString2049() { return StringCache[2049] ?? DecodeAndCache(2049, 71898, 6); }
        public static string GetString2050() { return StringCache[2050] ?? DecodeAndCache(2050, 71904, 77); }
        public static string GetString2051() { return StringCache[2051] ?? DecodeAndCache(2051, 71981, 33); }
        public static string GetString2052() { return StringCache[2052] ?? DecodeAndCache(2052, 72014, 9); }
        public static string GetString2053() { return StringCache[2053] ?? DecodeAndCache(2053, 72023, 36); }
        public static string GetString2054() { return StringCache[2054] ?? DecodeAndCache(2054, 72059, 15); }
        public static string GetString2055() { return StringCache[2055] ?? DecodeAndCache(2055, 72074, 15); }
        public static string GetString2056() { return StringCache[2056] ?? DecodeAndCache(2056, 72089, 11); }
        public static string GetString2057() { return StringCache[2057] ?? DecodeAndCache(2057, 72100, 15); }
        public static string GetString2058() { return StringCache[2058] ?? DecodeAndCache(2058, 72115, 15); }
        public static string GetString2059() { return StringCache[2059] ?? DecodeAndCache(2059, 72130, 33); }
        public static string GetString2060() { return StringCache[2060] ?? DecodeAndCache(2060, 72163, 14); }
        public static string GetString2061() { return StringCache[2061] ?? DecodeAndCache(2061, 72177, 51); }
        /// <summary>
        /// This starts four accessors that each pass 10, at 72228, 72238, 72248 and 72258.
        /// GetString2066 then starts at 72258 + 10 = 72268. The order of the methods in the class
        /// does not affect any result, because each call carries its own literals.
        /// </summary>
        public static string GetString2062() { return StringCache[2062] ?? DecodeAndCache(2062, 72228, 10); }
        public static string GetString2063() { return StringCache[2063] ?? DecodeAndCache(2063, 72238, 10); }
        public static string GetString2064() { return StringCache[2064] ?? DecodeAndCache(2064, 72248, 10); }
        public static string GetString2065() { return StringCache[2065] ?? DecodeAndCache(2065, 72258, 10); }
        public static string GetString2066() { return StringCache[2066] ?? DecodeAndCache(2066, 72268, 35); }
        public static string GetString2067() { return StringCache[2067] ?? DecodeAndCache(2067, 72303, 5); }
        public static string GetString2068() { return StringCache[2068] ?? DecodeAndCache(2068, 72308, 4); }
        public static string GetString2069() { return StringCache[2069] ?? DecodeAndCache(2069, 72312, 35); }
        public static string GetString2070() { return StringCache[2070] ?? DecodeAndCache(2070, 72347, 38); }
        public static string GetString2071() { return StringCache[2071] ?? DecodeAndCache(2071, 72385, 35); }
        public static string GetString2072() { return StringCache[2072] ?? DecodeAndCache(2072, 72420, 15); }
        /// <summary>
        /// Here 72435 + 224 = 72659, which GetString2074 passes.
        /// </summary>
        public static string GetString2073() { return StringCache[2073] ?? DecodeAndCache(2073, 72435, 224); }
        public static string GetString2074() { return StringCache[2074] ?? DecodeAndCache(2074, 72659, 18); }
        public static string GetString2075() { return StringCache[2075] ?? DecodeAndCache(2075, 72677, 149); }
        /// <summary>
        /// This is the largest third value among these accessors: 72826 + 291 = 73117, the second
        /// value of GetString2077.
        /// </summary>
        public static string GetString2076() { return StringCache[2076] ?? DecodeAndCache(2076, 72826, 291); }
        public static string GetString2077() { return StringCache[2077] ?? DecodeAndCache(2077, 73117, 8); }
        public static string GetString2078() { return StringCache[2078] ?? DecodeAndCache(2078, 73125, 16); }
        public static string GetString2079() { return StringCache[2079] ?? DecodeAndCache(2079, 73141, 12); }
        public static string GetString2080() { return StringCache[2080] ?? DecodeAndCache(2080, 73153, 35); }
        public static string GetString2081() { return StringCache[2081] ?? DecodeAndCache(2081, 73188, 125); }
        public static string GetString2082() { return StringCache[2082] ?? DecodeAndCache(2082, 73313, 79); }
        public static string GetString2083() { return StringCache[2083] ?? DecodeAndCache(2083, 73392, 78); }
        public static string GetString2084() { return StringCache[2084] ?? DecodeAndCache(2084, 73470, 51); }
        public static string GetString2085() { return StringCache[2085] ?? DecodeAndCache(2085, 73521, 103); }
        public static string GetString2086() { return StringCache[2086] ?? DecodeAndCache(2086, 73624, 12); }
        /// <summary>
        /// This starts four accessors that each pass 4, at 73636, 73640, 73644 and 73648.
        /// GetString2091 then starts at 73648 + 4 = 73652.
        /// </summary>
        public static string GetString2087() { return StringCache[2087] ?? DecodeAndCache(2087, 73636, 4); }
        public static string GetString2088() { return StringCache[2088] ?? DecodeAndCache(2088, 73640, 4); }
        public static string GetString2089() { return StringCache[2089] ?? DecodeAndCache(2089, 73644, 4); }
        public static string GetString2090() { return StringCache[2090] ?? DecodeAndCache(2090, 73648, 4); }
        /// <summary>
        /// Here 73652 + 241 = 73893, the start of GetString2092.
        /// </summary>
        public static string GetString2091() { return StringCache[2091] ?? DecodeAndCache(2091, 73652, 241); }
        public static string GetString2092() { return StringCache[2092] ?? DecodeAndCache(2092, 73893, 63); }
        public static string GetString2093() { return StringCache[2093] ?? DecodeAndCache(2093, 73956, 97); }
        public static string GetString2094() { return StringCache[2094] ?? DecodeAndCache(2094, 74053, 25); }
        public static string GetString2095() { return StringCache[2095] ?? DecodeAndCache(2095, 74078, 10); }
        public static string GetString2096() { return StringCache[2096] ?? DecodeAndCache(2096, 74088, 127); }
        public static string GetString2097() { return StringCache[2097] ?? DecodeAndCache(2097, 74215, 30); }
        public static string GetString2098() { return StringCache[2098] ?? DecodeAndCache(2098, 74245, 12); }
        public static string GetString2099() { return StringCache[2099] ?? DecodeAndCache(2099, 74257, 121); }
        public static string GetString2100() { return StringCache[2100] ?? DecodeAndCache(2100, 74378, 12); }
        public static string GetString2101() { return StringCache[2101] ?? DecodeAndCache(2101, 74390, 40); }
        /// <summary>
        /// Here 74430 + 195 = 74625, which GetString2103 passes next.
        /// </summary>
        public static string GetString2102() { return StringCache[2102] ?? DecodeAndCache(2102, 74430, 195); }
        public static string GetString2103() { return StringCache[2103] ?? DecodeAndCache(2103, 74625, 89); }
        public static string GetString2104() { return StringCache[2104] ?? DecodeAndCache(2104, 74714, 100); }
        public static string GetString2105() { return StringCache[2105] ?? DecodeAndCache(2105, 74814, 63); }
        public static string GetString2106() { return StringCache[2106] ?? DecodeAndCache(2106, 74877, 75); }
        public static string GetString2107() { return StringCache[2107] ?? DecodeAndCache(2107, 74952, 94); }
        public static string GetString2108() { return StringCache[2108] ?? DecodeAndCache(2108, 75046, 59); }
        /// <summary>
        /// Here 75105 + 178 = 75283, the start of GetString2110.
        /// </summary>
        public static string GetString2109() { return StringCache[2109] ?? DecodeAndCache(2109, 75105, 178); }
        public static string GetString2110() { return StringCache[2110] ?? DecodeAndCache(2110, 75283, 28); }
        public static string GetString2111() { return StringCache[2111] ?? DecodeAndCache(2111, 75311, 19); }
        public static string GetString2112() { return StringCache[2112] ?? DecodeAndCache(2112, 75330, 8); }
        public static string GetString2113() { return StringCache[2113] ?? DecodeAndCache(2113, 75338, 5); }
        public static string GetString2114() { return StringCache[2114] ?? DecodeAndCache(2114, 75343, 45); }
        public static string GetString2115() { return StringCache[2115] ?? DecodeAndCache(2115, 75388, 34); }
        public static string GetString2116() { return StringCache[2116] ?? DecodeAndCache(2116, 75422, 46); }
        public static string GetString2117() { return StringCache[2117] ?? DecodeAndCache(2117, 75468, 59); }
        /// <summary>
        /// This is a short entry: 75527 + 7 = 75534, the start of GetString2119. Ranges of every
        /// size sit back to back in the same chain.
        /// </summary>
        public static string GetString2118() { return StringCache[2118] ?? DecodeAndCache(2118, 75527, 7); }
        public static string GetString2119() { return StringCache[2119] ?? DecodeAndCache(2119, 75534, 19); }
        public static string GetString2120() { return StringCache[2120] ?? DecodeAndCache(2120, 75553, 43); }
        public static string GetString2121() { return StringCache[2121] ?? DecodeAndCache(2121, 75596, 84); }
        public static string GetString2122() { return StringCache[2122] ?? DecodeAndCache(2122, 75680, 87); }
        public static string GetString2123() { return StringCache[2123] ?? DecodeAndCache(2123, 75767, 49); }
        public static string GetString2124() { return StringCache[2124] ?? DecodeAndCache(2124, 75816, 14); }
        public static string GetString2125() { return StringCache[2125] ?? DecodeAndCache(2125, 75830, 10); }
        public static string GetString2126() { return StringCache[2126] ?? DecodeAndCache(2126, 75840, 18); }
        public static string GetString2127() { return StringCache[2127] ?? DecodeAndCache(2127, 75858, 20); }
        public static string GetString2128() { return StringCache[2128] ?? DecodeAndCache(2128, 75878, 14); }
        public static string GetString2129() { return StringCache[2129] ?? DecodeAndCache(2129, 75892, 20); }
        public static string GetString2130() { return StringCache[2130] ?? DecodeAndCache(2130, 75912, 14); }
        public static string GetString2131() { return StringCache[2131] ?? DecodeAndCache(2131, 75926, 25); }
        public static string GetString2132() { return StringCache[2132] ?? DecodeAndCache(2132, 75951, 65); }
        public static string GetString2133() { return StringCache[2133] ?? DecodeAndCache(2133, 76016, 35); }
        public static string GetString2134() { return StringCache[2134] ?? DecodeAndCache(2134, 76051, 61); }
        public static string GetString2135() { return StringCache[2135] ?? DecodeAndCache(2135, 76112, 87); }
        public static string GetString2136() { return StringCache[2136] ?? DecodeAndCache(2136, 76199, 5); }
        public static string GetString2137() { return StringCache[2137] ?? DecodeAndCache(2137, 76204, 20); }
        public static string GetString2138() { return StringCache[2138] ?? DecodeAndCache(2138, 76224, 66); }
        public static string GetString2139() { return StringCache[2139] ?? DecodeAndCache(2139, 76290, 52); }
        public static string GetString2140() { return StringCache[2140] ?? DecodeAndCache(2140, 76342, 15); }
        public static string GetString2141() { return StringCache[2141] ?? DecodeAndCache(2141, 76357, 14); }
        public static string GetString2142() { return StringCache[2142] ?? DecodeAndCache(2142, 76371, 35); }
        public static string GetString2143() { return StringCache[2143] ?? DecodeAndCache(2143, 76406, 7); }
        public static string GetString2144() { return StringCache[2144] ?? DecodeAndCache(2144, 76413, 53); }
        public static string GetString2145() { return StringCache[2145] ?? DecodeAndCache(2145, 76466, 43); }
        public static string GetString2146() { return StringCache[2146] ?? DecodeAndCache(2146, 76509, 33); }
        public static string GetString2147() { return StringCache[2147] ?? DecodeAndCache(2147, 76542, 8); }
        public static string GetString2148() { return StringCache[2148] ?? DecodeAndCache(2148, 76550, 45); }
        public static string GetString2149() { return StringCache[2149] ?? DecodeAndCache(2149, 76595, 16); }
        public static string GetString2150() { return StringCache[2150] ?? DecodeAndCache(2150, 76611, 17); }
        public static string GetString2151() { return StringCache[2151] ?? DecodeAndCache(2151, 76628, 18); }
        public static string GetString2152() { return StringCache[2152] ?? DecodeAndCache(2152, 76646, 30); }
        public static string GetString2153() { return StringCache[2153] ?? DecodeAndCache(2153, 76676, 20); }
        public static string GetString2154() { return StringCache[2154] ?? DecodeAndCache(2154, 76696, 19); }
        public static string GetString2155() { return StringCache[2155] ?? DecodeAndCache(2155, 76715, 17); }
        public static string GetString2156() { return StringCache[2156] ?? DecodeAndCache(2156, 76732, 76); }
        public static string GetString2157() { return StringCache[2157] ?? DecodeAndCache(2157, 76808, 20); }
        public static string GetString2158() { return StringCache[2158] ?? DecodeAndCache(2158, 76828, 16); }
        public static string GetString2159() { return StringCache[2159] ?? DecodeAndCache(2159, 76844, 19); }
        public static string GetString2160() { return StringCache[2160] ?? DecodeAndCache(2160, 76863, 12); }
        public static string GetString2161() { return StringCache[2161] ?? DecodeAndCache(2161, 76875, 4); }
        public static string GetString2162() { return StringCache[2162] ?? DecodeAndCache(2162, 76879, 10); }
        public static string GetString2163() { return StringCache[2163] ?? DecodeAndCache(2163, 76889, 19); }
        public static string GetString2164() { return StringCache[2164] ?? DecodeAndCache(2164, 76908, 13); }
        public static string GetString2165() { return StringCache[2165] ?? DecodeAndCache(2165, 76921, 28); }
        public static string GetString2166() { return StringCache[2166] ?? DecodeAndCache(2166, 76949, 13); }
        public static string GetString2167() { return StringCache[2167] ?? DecodeAndCache(2167, 76962, 21); }
        public static string GetString2168() { return StringCache[2168] ?? DecodeAndCache(2168, 76983, 13); }
        public static string GetString2169() { return StringCache[2169] ?? DecodeAndCache(2169, 76996, 28); }
        public static string GetString2170() { return StringCache[2170] ?? DecodeAndCache(2170, 77024, 25); }
        public static string GetString2171() { return StringCache[2171] ?? DecodeAndCache(2171, 77049, 17); }
        public static string GetString2172() { return StringCache[2172] ?? DecodeAndCache(2172, 77066, 35); }
        public static string GetString2173() { return StringCache[2173] ?? DecodeAndCache(2173, 77101, 79); }
        public static string GetString2174() { return StringCache[2174] ?? DecodeAndCache(2174, 77180, 38); }
        /// <summary>
        /// This is one of the longer entries near the end: 77218 + 152 = 77370, the second value of
        /// GetString2176.
        /// </summary>
        public static string GetString2175() { return StringCache[2175] ?? DecodeAndCache(2175, 77218, 152); }
        public static string GetString2176() { return StringCache[2176] ?? DecodeAndCache(2176, 77370, 15); }
        public static string GetString2177() { return StringCache[2177] ?? DecodeAndCache(2177, 77385, 21); }
        /// <summary>
        /// This is the last accessor here: 77406 + 20 = 77426, where the chain ends. The
        /// StringCache indexer has to accept every id from 1824 through 2178 that these accessors
        /// read. Under the same pattern, a new accessor after this one would use 2179 as both its
        /// index and its first argument and 77426 as its second value.
        /// </summary>
        public static string GetString2178() { return StringCache[2178] ?? DecodeAndCache(2178, 77406, 20); }
    }
}
