/*
 * Maps each entry number from 4282 to 4630 to its text through a one-line method that reads
 * StringCache at that number and calls DecodeAndCache only when the slot is null. Each call passes
 * the same number, a start and a count. Each start equals the previous start plus the previous
 * count, so the 349 entries lie back to back from 178824 to 194151, with no gap and no overlap.
 * The entries share StringCache and need no call order among themselves. A slot that already holds
 * a non-null value is returned as it is, without another decode.
 */
namespace Resources;

internal partial class StringTable
{
	/// <summary>
	/// Lowest number in this range. Its start of 178824 opens the packed run, and its count of 118
	/// ends the span at 178942, which is exactly where LoadString4283 begins.
	/// </summary>
	public static string LoadString4282()
	{
		// The ?? operator treats only null as a miss. Any non-null value in the slot comes back at
		// once and DecodeAndCache is skipped; on a miss, the caller gets whatever DecodeAndCache
		// returns. The first argument repeats the StringCache index so that the check and the
		// decode name the same entry.
		return StringCache[4282] ?? DecodeAndCache(4282, 178824, 118);
	}

	/// <summary>
	/// Worked step of the packing rule: 178824 + 118 = 178942 is this start, and 178942 + 29 =
	/// 178971 is the next start.
	/// </summary>
	public static string LoadString4283()
	{
		return StringCache[4283] ?? DecodeAndCache(4283, 178942, 29);
	}

	/// <summary>
	/// Count 138 carries the run from 178971 to 179109, the start of LoadString4285. If a count
	/// here is changed, every later start in the list must move by the same difference.
	/// </summary>
	public static string LoadString4284()
	{
		return StringCache[4284] ?? DecodeAndCache(4284, 178971, 138);
	}

	public static string LoadString4285()
	{
		return StringCache[4285] ?? DecodeAndCache(4285, 179109, 81);
	}

	public static string LoadString4286()
	{
		return StringCache[4286] ?? DecodeAndCache(4286, 179190, 119);
	}

	public static string LoadString4287()
	{
		return StringCache[4287] ?? DecodeAndCache(4287, 179309, 52);
	}

	/// <summary>
	/// Short entry: 179361 + 11 = 179372, the start of LoadString4289. A small count does not
	/// change the pattern, because lookup and decode work the same for every length.
	/// </summary>
	public static string LoadString4288()
	{
		return StringCache[4288] ?? DecodeAndCache(4288, 179361, 11);
	}

	public static string LoadString4289()
	{
		return StringCache[4289] ?? DecodeAndCache(4289, 179372, 33);
	}

	public static string LoadString4290()
	{
		return StringCache[4290] ?? DecodeAndCache(4290, 179405, 115);
	}

	public static string LoadString4291()
	{
		return StringCache[4291] ?? DecodeAndCache(4291, 179520, 48);
	}

	public static string LoadString4292()
	{
		return StringCache[4292] ?? DecodeAndCache(4292, 179568, 18);
	}

	public static string LoadString4293()
	{
		return StringCache[4293] ?? DecodeAndCache(4293, 179586, 74);
	}

	/// <summary>
	/// One of several three-unit entries. It covers 179660 to 179663, and LoadString4295 starts at
	/// that end point.
	/// </summary>
	public static string LoadString4294()
	{
		return StringCache[4294] ?? DecodeAndCache(4294, 179660, 3);
	}

	public static string LoadString4295()
	{
		return StringCache[4295] ?? DecodeAndCache(4295, 179663, 107);
	}

	public static string LoadString4296()
	{
		return StringCache[4296] ?? DecodeAndCache(4296, 179770, 36);
	}

	public static string LoadString4297()
	{
		return StringCache[4297] ?? DecodeAndCache(4297, 179806, 92);
	}

	public static string LoadString4298()
	{
		return StringCache[4298] ?? DecodeAndCache(4298, 179898, 14);
	}

	public static string LoadString4299()
	{
		return StringCache[4299] ?? DecodeAndCache(4299, 179912, 19);
	}

	/// <summary>
	/// Starts 1107 past the first start in this range (179931 − 178824), which is the sum of the
	/// counts of the eighteen entries before it. Its 105 units end at 180036.
	/// </summary>
	public static string LoadString4300()
	{
		return StringCache[4300] ?? DecodeAndCache(4300, 179931, 105);
	}

	public static string LoadString4301()
	{
		return StringCache[4301] ?? DecodeAndCache(4301, 180036, 49);
	}

	public static string LoadString4302()
	{
		return StringCache[4302] ?? DecodeAndCache(4302, 180085, 29);
	}

	public static string LoadString4303()
	{
		return StringCache[4303] ?? DecodeAndCache(4303, 180114, 25);
	}

	public static string LoadString4304()
	{
		return StringCache[4304] ?? DecodeAndCache(4304, 180139, 117);
	}

	public static string LoadString4305()
	{
		return StringCache[4305] ?? DecodeAndCache(4305, 180256, 47);
	}

	/// <summary>
	/// Among the longer entries: 180303 + 238 = 180541, the start of LoadString4307. Length affects
	/// only the span handed to DecodeAndCache, not the cache check.
	/// </summary>
	public static string LoadString4306()
	{
		return StringCache[4306] ?? DecodeAndCache(4306, 180303, 238);
	}

	public static string LoadString4307()
	{
		return StringCache[4307] ?? DecodeAndCache(4307, 180541, 16);
	}

	public static string LoadString4308()
	{
		return StringCache[4308] ?? DecodeAndCache(4308, 180557, 163);
	}

	public static string LoadString4309()
	{
		return StringCache[4309] ?? DecodeAndCache(4309, 180720, 140);
	}

	public static string LoadString4310()
	{
		return StringCache[4310] ?? DecodeAndCache(4310, 180860, 48);
	}

	public static string LoadString4311()
	{
		return StringCache[4311] ?? DecodeAndCache(4311, 180908, 52);
	}

	public static string LoadString4312()
	{
		return StringCache[4312] ?? DecodeAndCache(4312, 180960, 103);
	}

	public static string LoadString4313()
	{
		return StringCache[4313] ?? DecodeAndCache(4313, 181063, 20);
	}

	public static string LoadString4314()
	{
		return StringCache[4314] ?? DecodeAndCache(4314, 181083, 19);
	}

	public static string LoadString4315()
	{
		return StringCache[4315] ?? DecodeAndCache(4315, 181102, 62);
	}

	public static string LoadString4316()
	{
		return StringCache[4316] ?? DecodeAndCache(4316, 181164, 27);
	}

	public static string LoadString4317()
	{
		return StringCache[4317] ?? DecodeAndCache(4317, 181191, 122);
	}

	public static string LoadString4318()
	{
		return StringCache[4318] ?? DecodeAndCache(4318, 181313, 51);
	}

	public static string LoadString4319()
	{
		return StringCache[4319] ?? DecodeAndCache(4319, 181364, 54);
	}

	public static string LoadString4320()
	{
		return StringCache[4320] ?? DecodeAndCache(4320, 181418, 49);
	}

	public static string LoadString4321()
	{
		return StringCache[4321] ?? DecodeAndCache(4321, 181467, 48);
	}

	/// <summary>
	/// Count 191 spans 181515 to 181706, and LoadString4323 picks up at 181706.
	/// </summary>
	public static string LoadString4322()
	{
		return StringCache[4322] ?? DecodeAndCache(4322, 181515, 191);
	}

	public static string LoadString4323()
	{
		return StringCache[4323] ?? DecodeAndCache(4323, 181706, 45);
	}

	public static string LoadString4324()
	{
		return StringCache[4324] ?? DecodeAndCache(4324, 181751, 36);
	}

	public static string LoadString4325()
	{
		return StringCache[4325] ?? DecodeAndCache(4325, 181787, 11);
	}

	public static string LoadString4326()
	{
		return StringCache[4326] ?? DecodeAndCache(4326, 181798, 33);
	}

	public static string LoadString4327()
	{
		return StringCache[4327] ?? DecodeAndCache(4327, 181831, 22);
	}

	public static string LoadString4328()
	{
		return StringCache[4328] ?? DecodeAndCache(4328, 181853, 32);
	}

	public static string LoadString4329()
	{
		return StringCache[4329] ?? DecodeAndCache(4329, 181885, 17);
	}

	public static string LoadString4330()
	{
		return StringCache[4330] ?? DecodeAndCache(4330, 181902, 30);
	}

	/// <summary>
	/// Two tight neighbours: this entry covers 181932 to 181937 with count 5, and LoadString4332
	/// then covers 181937 to 181940 with count 3.
	/// </summary>
	public static string LoadString4331()
	{
		return StringCache[4331] ?? DecodeAndCache(4331, 181932, 5);
	}

	public static string LoadString4332()
	{
		return StringCache[4332] ?? DecodeAndCache(4332, 181937, 3);
	}

	public static string LoadString4333()
	{
		return StringCache[4333] ?? DecodeAndCache(4333, 181940, 31);
	}

	public static string LoadString4334()
	{
		return StringCache[4334] ?? DecodeAndCache(4334, 181971, 142);
	}

	public static string LoadString4335()
	{
		return StringCache[4335] ?? DecodeAndCache(4335, 182113, 30);
	}

	public static string LoadString4336()
	{
		return StringCache[4336] ?? DecodeAndCache(4336, 182143, 18);
	}

	public static string LoadString4337()
	{
		return StringCache[4337] ?? DecodeAndCache(4337, 182161, 13);
	}

	public static string LoadString4338()
	{
		return StringCache[4338] ?? DecodeAndCache(4338, 182174, 44);
	}

	public static string LoadString4339()
	{
		return StringCache[4339] ?? DecodeAndCache(4339, 182218, 8);
	}

	/// <summary>
	/// Two-unit entry: 182226 + 2 = 182228, the start of LoadString4341. The packing rule holds
	/// even for the smallest counts.
	/// </summary>
	public static string LoadString4340()
	{
		return StringCache[4340] ?? DecodeAndCache(4340, 182226, 2);
	}

	public static string LoadString4341()
	{
		return StringCache[4341] ?? DecodeAndCache(4341, 182228, 19);
	}

	public static string LoadString4342()
	{
		return StringCache[4342] ?? DecodeAndCache(4342, 182247, 64);
	}

	public static string LoadString4343()
	{
		return StringCache[4343] ?? DecodeAndCache(4343, 182311, 4);
	}

	public static string LoadString4344()
	{
		return StringCache[4344] ?? DecodeAndCache(4344, 182315, 126);
	}

	/// <summary>
	/// Count 234 runs from 182441 to 182675, where LoadString4346 begins.
	/// </summary>
	public static string LoadString4345()
	{
		return StringCache[4345] ?? DecodeAndCache(4345, 182441, 234);
	}

	public static string LoadString4346()
	{
		return StringCache[4346] ?? DecodeAndCache(4346, 182675, 50);
	}

	/// <summary>
	/// This method and the next form a run of long spans: 182725 + 179 = 182904, and LoadString4348
	/// then adds 301 to reach 183205.
	/// </summary>
	public static string LoadString4347()
	{
		return StringCache[4347] ?? DecodeAndCache(4347, 182725, 179);
	}

	/// <summary>
	/// Count 301 is the second largest in this range. Its span, 182904 to 183205, ends where
	/// LoadString4349 begins.
	/// </summary>
	public static string LoadString4348()
	{
		return StringCache[4348] ?? DecodeAndCache(4348, 182904, 301);
	}

	public static string LoadString4349()
	{
		return StringCache[4349] ?? DecodeAndCache(4349, 183205, 59);
	}

	public static string LoadString4350()
	{
		return StringCache[4350] ?? DecodeAndCache(4350, 183264, 50);
	}

	public static string LoadString4351()
	{
		return StringCache[4351] ?? DecodeAndCache(4351, 183314, 14);
	}

	public static string LoadString4352()
	{
		return StringCache[4352] ?? DecodeAndCache(4352, 183328, 24);
	}

	public static string LoadString4353()
	{
		return StringCache[4353] ?? DecodeAndCache(4353, 183352, 72);
	}

	public static string LoadString4354()
	{
		return StringCache[4354] ?? DecodeAndCache(4354, 183424, 27);
	}

	public static string LoadString4355()
	{
		return StringCache[4355] ?? DecodeAndCache(4355, 183451, 23);
	}

	public static string LoadString4356()
	{
		return StringCache[4356] ?? DecodeAndCache(4356, 183474, 60);
	}

	public static string LoadString4357()
	{
		return StringCache[4357] ?? DecodeAndCache(4357, 183534, 78);
	}

	/// <summary>
	/// Count 208 runs from 183612 to 183820, which LoadString4359 uses as its start.
	/// </summary>
	public static string LoadString4358()
	{
		return StringCache[4358] ?? DecodeAndCache(4358, 183612, 208);
	}

	public static string LoadString4359()
	{
		return StringCache[4359] ?? DecodeAndCache(4359, 183820, 39);
	}

	/// <summary>
	/// 183859 + 127 = 183986, the start of LoadString4361.
	/// </summary>
	public static string LoadString4360()
	{
		return StringCache[4360] ?? DecodeAndCache(4360, 183859, 127);
	}

	public static string LoadString4361()
	{
		return StringCache[4361] ?? DecodeAndCache(4361, 183986, 22);
	}

	public static string LoadString4362()
	{
		return StringCache[4362] ?? DecodeAndCache(4362, 184008, 21);
	}

	public static string LoadString4363()
	{
		return StringCache[4363] ?? DecodeAndCache(4363, 184029, 12);
	}

	public static string LoadString4364()
	{
		return StringCache[4364] ?? DecodeAndCache(4364, 184041, 4);
	}

	public static string LoadString4365()
	{
		return StringCache[4365] ?? DecodeAndCache(4365, 184045, 9);
	}

	public static string LoadString4366()
	{
		return StringCache[4366] ?? DecodeAndCache(4366, 184054, 4);
	}

	public static string LoadString4367()
	{
		return StringCache[4367] ?? DecodeAndCache(4367, 184058, 13);
	}

	public static string LoadString4368()
	{
		return StringCache[4368] ?? DecodeAndCache(4368, 184071, 15);
	}

	/// <summary>
	/// Count 102 spans 184086 to 184188, the start of LoadString4370.
	/// </summary>
	public static string LoadString4369()
	{
		return StringCache[4369] ?? DecodeAndCache(4369, 184086, 102);
	}

	public static string LoadString4370()
	{
		return StringCache[4370] ?? DecodeAndCache(4370, 184188, 75);
	}

	public static string LoadString4371()
	{
		return StringCache[4371] ?? DecodeAndCache(4371, 184263, 9);
	}

	public static string LoadString4372()
	{
		return StringCache[4372] ?? DecodeAndCache(4372, 184272, 34);
	}

	/// <summary>
	/// Three-unit entry: 184306 to 184309, where LoadString4374 starts.
	/// </summary>
	public static string LoadString4373()
	{
		return StringCache[4373] ?? DecodeAndCache(4373, 184306, 3);
	}

	public static string LoadString4374()
	{
		return StringCache[4374] ?? DecodeAndCache(4374, 184309, 20);
	}

	public static string LoadString4375()
	{
		return StringCache[4375] ?? DecodeAndCache(4375, 184329, 9);
	}

	public static string LoadString4376()
	{
		return StringCache[4376] ?? DecodeAndCache(4376, 184338, 11);
	}

	public static string LoadString4377()
	{
		return StringCache[4377] ?? DecodeAndCache(4377, 184349, 29);
	}

	/// <summary>
	/// This method and LoadString4379 both have count 15 but different starts, 184378 and 184393.
	/// Equal counts do not make two entries share text, because each reads its own span.
	/// </summary>
	public static string LoadString4378()
	{
		return StringCache[4378] ?? DecodeAndCache(4378, 184378, 15);
	}

	public static string LoadString4379()
	{
		return StringCache[4379] ?? DecodeAndCache(4379, 184393, 15);
	}

	public static string LoadString4380()
	{
		return StringCache[4380] ?? DecodeAndCache(4380, 184408, 20);
	}

	public static string LoadString4381()
	{
		return StringCache[4381] ?? DecodeAndCache(4381, 184428, 18);
	}

	public static string LoadString4382()
	{
		return StringCache[4382] ?? DecodeAndCache(4382, 184446, 14);
	}

	public static string LoadString4383()
	{
		return StringCache[4383] ?? DecodeAndCache(4383, 184460, 39);
	}

	public static string LoadString4384()
	{
		return StringCache[4384] ?? DecodeAndCache(4384, 184499, 5);
	}

	public static string LoadString4385()
	{
		return StringCache[4385] ?? DecodeAndCache(4385, 184504, 29);
	}

	public static string LoadString4386()
	{
		return StringCache[4386] ?? DecodeAndCache(4386, 184533, 7);
	}

	public static string LoadString4387()
	{
		return StringCache[4387] ?? DecodeAndCache(4387, 184540, 26);
	}

	public static string LoadString4388()
	{
		return StringCache[4388] ?? DecodeAndCache(4388, 184566, 44);
	}

	public static string LoadString4389()
	{
		return StringCache[4389] ?? DecodeAndCache(4389, 184610, 19);
	}

	public static string LoadString4390()
	{
		return StringCache[4390] ?? DecodeAndCache(4390, 184629, 20);
	}

	public static string LoadString4391()
	{
		return StringCache[4391] ?? DecodeAndCache(4391, 184649, 34);
	}

	public static string LoadString4392()
	{
		return StringCache[4392] ?? DecodeAndCache(4392, 184683, 59);
	}

	public static string LoadString4393()
	{
		return StringCache[4393] ?? DecodeAndCache(4393, 184742, 38);
	}

	public static string LoadString4394()
	{
		return StringCache[4394] ?? DecodeAndCache(4394, 184780, 10);
	}

	public static string LoadString4395()
	{
		return StringCache[4395] ?? DecodeAndCache(4395, 184790, 26);
	}

	public static string LoadString4396()
	{
		return StringCache[4396] ?? DecodeAndCache(4396, 184816, 6);
	}

	public static string LoadString4397()
	{
		return StringCache[4397] ?? DecodeAndCache(4397, 184822, 28);
	}

	public static string LoadString4398()
	{
		return StringCache[4398] ?? DecodeAndCache(4398, 184850, 14);
	}

	public static string LoadString4399()
	{
		return StringCache[4399] ?? DecodeAndCache(4399, 184864, 16);
	}

	/// <summary>
	/// Starts at 184880 and ends at 184956 after 76 units. The cache slot for 4400 is separate from
	/// every other slot, so loading this entry leaves its neighbours untouched.
	/// </summary>
	public static string LoadString4400()
	{
		return StringCache[4400] ?? DecodeAndCache(4400, 184880, 76);
	}

	public static string LoadString4401()
	{
		return StringCache[4401] ?? DecodeAndCache(4401, 184956, 18);
	}

	public static string LoadString4402()
	{
		return StringCache[4402] ?? DecodeAndCache(4402, 184974, 62);
	}

	/// <summary>
	/// 185036 + 103 = 185139, the start of LoadString4404.
	/// </summary>
	public static string LoadString4403()
	{
		return StringCache[4403] ?? DecodeAndCache(4403, 185036, 103);
	}

	public static string LoadString4404()
	{
		return StringCache[4404] ?? DecodeAndCache(4404, 185139, 27);
	}

	public static string LoadString4405()
	{
		return StringCache[4405] ?? DecodeAndCache(4405, 185166, 22);
	}

	public static string LoadString4406()
	{
		return StringCache[4406] ?? DecodeAndCache(4406, 185188, 6);
	}

	/// <summary>
	/// Count 111 spans 185194 to 185305, which LoadString4408 takes as its start.
	/// </summary>
	public static string LoadString4407()
	{
		return StringCache[4407] ?? DecodeAndCache(4407, 185194, 111);
	}

	public static string LoadString4408()
	{
		return StringCache[4408] ?? DecodeAndCache(4408, 185305, 15);
	}

	public static string LoadString4409()
	{
		return StringCache[4409] ?? DecodeAndCache(4409, 185320, 52);
	}

	public static string LoadString4410()
	{
		return StringCache[4410] ?? DecodeAndCache(4410, 185372, 6);
	}

	public static string LoadString4411()
	{
		return StringCache[4411] ?? DecodeAndCache(4411, 185378, 15);
	}

	public static string LoadString4412()
	{
		return StringCache[4412] ?? DecodeAndCache(4412, 185393, 26);
	}

	public static string LoadString4413()
	{
		return StringCache[4413] ?? DecodeAndCache(4413, 185419, 21);
	}

	public static string LoadString4414()
	{
		return StringCache[4414] ?? DecodeAndCache(4414, 185440, 27);
	}

	public static string LoadString4415()
	{
		return StringCache[4415] ?? DecodeAndCache(4415, 185467, 41);
	}

	/// <summary>
	/// Largest count in this range. 185508 + 614 = 186122, the start of LoadString4417. Its first
	/// call passes the widest span to DecodeAndCache, and later calls return the cached value the
	/// same way as any short entry.
	/// </summary>
	public static string LoadString4416()
	{
		return StringCache[4416] ?? DecodeAndCache(4416, 185508, 614);
	}

	/// <summary>
	/// Follows the largest entry directly: 186122 + 227 = 186349, the start of LoadString4418.
	/// </summary>
	public static string LoadString4417()
	{
		return StringCache[4417] ?? DecodeAndCache(4417, 186122, 227);
	}

	public static string LoadString4418()
	{
		return StringCache[4418] ?? DecodeAndCache(4418, 186349, 8);
	}

	public static string LoadString4419()
	{
		return StringCache[4419] ?? DecodeAndCache(4419, 186357, 23);
	}

	public static string LoadString4420()
	{
		return StringCache[4420] ?? DecodeAndCache(4420, 186380, 27);
	}

	public static string LoadString4421()
	{
		return StringCache[4421] ?? DecodeAndCache(4421, 186407, 25);
	}

	public static string LoadString4422()
	{
		return StringCache[4422] ?? DecodeAndCache(4422, 186432, 13);
	}

	public static string LoadString4423()
	{
		return StringCache[4423] ?? DecodeAndCache(4423, 186445, 25);
	}

	public static string LoadString4424()
	{
		return StringCache[4424] ?? DecodeAndCache(4424, 186470, 38);
	}

	public static string LoadString4425()
	{
		return StringCache[4425] ?? DecodeAndCache(4425, 186508, 8);
	}

	public static string LoadString4426()
	{
		return StringCache[4426] ?? DecodeAndCache(4426, 186516, 7);
	}

	public static string LoadString4427()
	{
		return StringCache[4427] ?? DecodeAndCache(4427, 186523, 15);
	}

	public static string LoadString4428()
	{
		return StringCache[4428] ?? DecodeAndCache(4428, 186538, 10);
	}

	/// <summary>
	/// This method and LoadString4430 share count 17: 186548 to 186565, then 186565 to 186582. Each
	/// keeps its own slot and span.
	/// </summary>
	public static string LoadString4429()
	{
		return StringCache[4429] ?? DecodeAndCache(4429, 186548, 17);
	}

	public static string LoadString4430()
	{
		return StringCache[4430] ?? DecodeAndCache(4430, 186565, 17);
	}

	public static string LoadString4431()
	{
		return StringCache[4431] ?? DecodeAndCache(4431, 186582, 13);
	}

	public static string LoadString4432()
	{
		return StringCache[4432] ?? DecodeAndCache(4432, 186595, 14);
	}

	public static string LoadString4433()
	{
		return StringCache[4433] ?? DecodeAndCache(4433, 186609, 12);
	}

	public static string LoadString4434()
	{
		return StringCache[4434] ?? DecodeAndCache(4434, 186621, 9);
	}

	public static string LoadString4435()
	{
		return StringCache[4435] ?? DecodeAndCache(4435, 186630, 5);
	}

	/// <summary>
	/// Smallest count in this range, a single unit. It covers 186635 to 186636, and LoadString4437
	/// begins at 186636. Even this entry goes through the same null check and decode call.
	/// </summary>
	public static string LoadString4436()
	{
		return StringCache[4436] ?? DecodeAndCache(4436, 186635, 1);
	}

	public static string LoadString4437()
	{
		return StringCache[4437] ?? DecodeAndCache(4437, 186636, 4);
	}

	public static string LoadString4438()
	{
		return StringCache[4438] ?? DecodeAndCache(4438, 186640, 11);
	}

	public static string LoadString4439()
	{
		return StringCache[4439] ?? DecodeAndCache(4439, 186651, 6);
	}

	public static string LoadString4440()
	{
		return StringCache[4440] ?? DecodeAndCache(4440, 186657, 10);
	}

	public static string LoadString4441()
	{
		return StringCache[4441] ?? DecodeAndCache(4441, 186667, 61);
	}

	public static string LoadString4442()
	{
		return StringCache[4442] ?? DecodeAndCache(4442, 186728, 64);
	}

	public static string LoadString4443()
	{
		return StringCache[4443] ?? DecodeAndCache(4443, 186792, 51);
	}

	public static string LoadString4444()
	{
		return StringCache[4444] ?? DecodeAndCache(4444, 186843, 19);
	}

	public static string LoadString4445()
	{
		return StringCache[4445] ?? DecodeAndCache(4445, 186862, 51);
	}

	public static string LoadString4446()
	{
		return StringCache[4446] ?? DecodeAndCache(4446, 186913, 78);
	}

	/// <summary>
	/// Count 190 runs from 186991 to 187181, the start of LoadString4448.
	/// </summary>
	public static string LoadString4447()
	{
		return StringCache[4447] ?? DecodeAndCache(4447, 186991, 190);
	}

	public static string LoadString4448()
	{
		return StringCache[4448] ?? DecodeAndCache(4448, 187181, 95);
	}

	public static string LoadString4449()
	{
		return StringCache[4449] ?? DecodeAndCache(4449, 187276, 16);
	}

	/// <summary>
	/// 187292 + 139 = 187431, the start of LoadString4451.
	/// </summary>
	public static string LoadString4450()
	{
		return StringCache[4450] ?? DecodeAndCache(4450, 187292, 139);
	}

	public static string LoadString4451()
	{
		return StringCache[4451] ?? DecodeAndCache(4451, 187431, 11);
	}

	public static string LoadString4452()
	{
		return StringCache[4452] ?? DecodeAndCache(4452, 187442, 45);
	}

	/// <summary>
	/// Count 154 spans 187487 to 187641, which LoadString4454 takes as its start.
	/// </summary>
	public static string LoadString4453()
	{
		return StringCache[4453] ?? DecodeAndCache(4453, 187487, 154);
	}

	public static string LoadString4454()
	{
		return StringCache[4454] ?? DecodeAndCache(4454, 187641, 17);
	}

	public static string LoadString4455()
	{
		return StringCache[4455] ?? DecodeAndCache(4455, 187658, 29);
	}

	public static string LoadString4456()
	{
		return StringCache[4456] ?? DecodeAndCache(4456, 187687, 36);
	}

	public static string LoadString4457()
	{
		return StringCache[4457] ?? DecodeAndCache(4457, 187723, 75);
	}

	public static string LoadString4458()
	{
		return StringCache[4458] ?? DecodeAndCache(4458, 187798, 58);
	}

	/// <summary>
	/// Two long entries in a row: 187856 + 160 = 188016 here, then LoadString4460 adds 144 to reach
	/// 188160.
	/// </summary>
	public static string LoadString4459()
	{
		return StringCache[4459] ?? DecodeAndCache(4459, 187856, 160);
	}

	public static string LoadString4460()
	{
		return StringCache[4460] ?? DecodeAndCache(4460, 188016, 144);
	}

	public static string LoadString4461()
	{
		return StringCache[4461] ?? DecodeAndCache(4461, 188160, 12);
	}

	public static string LoadString4462()
	{
		return StringCache[4462] ?? DecodeAndCache(4462, 188172, 53);
	}

	public static string LoadString4463()
	{
		return StringCache[4463] ?? DecodeAndCache(4463, 188225, 34);
	}

	public static string LoadString4464()
	{
		return StringCache[4464] ?? DecodeAndCache(4464, 188259, 32);
	}

	/// <summary>
	/// Three-unit entry from 188291 to 188294, where LoadString4466 starts.
	/// </summary>
	public static string LoadString4465()
	{
		return StringCache[4465] ?? DecodeAndCache(4465, 188291, 3);
	}

	public static string LoadString4466()
	{
		return StringCache[4466] ?? DecodeAndCache(4466, 188294, 85);
	}

	public static string LoadString4467()
	{
		return StringCache[4467] ?? DecodeAndCache(4467, 188379, 62);
	}

	public static string LoadString4468()
	{
		return StringCache[4468] ?? DecodeAndCache(4468, 188441, 36);
	}

	public static string LoadString4469()
	{
		return StringCache[4469] ?? DecodeAndCache(4469, 188477, 55);
	}

	public static string LoadString4470()
	{
		return StringCache[4470] ?? DecodeAndCache(4470, 188532, 50);
	}

	public static string LoadString4471()
	{
		return StringCache[4471] ?? DecodeAndCache(4471, 188582, 41);
	}

	public static string LoadString4472()
	{
		return StringCache[4472] ?? DecodeAndCache(4472, 188623, 19);
	}

	public static string LoadString4473()
	{
		return StringCache[4473] ?? DecodeAndCache(4473, 188642, 37);
	}

	public static string LoadString4474()
	{
		return StringCache[4474] ?? DecodeAndCache(4474, 188679, 105);
	}

	public static string LoadString4475()
	{
		return StringCache[4475] ?? DecodeAndCache(4475, 188784, 33);
	}

	public static string LoadString4476()
	{
		return StringCache[4476] ?? DecodeAndCache(4476, 188817, 117);
	}

	public static string LoadString4477()
	{
		return StringCache[4477] ?? DecodeAndCache(4477, 188934, 25);
	}

	public static string LoadString4478()
	{
		return StringCache[4478] ?? DecodeAndCache(4478, 188959, 100);
	}

	/// <summary>
	/// 189059 + 132 = 189191, then LoadString4480 adds 137 to reach 189328. Neighbouring spans
	/// chain without overlap.
	/// </summary>
	public static string LoadString4479()
	{
		return StringCache[4479] ?? DecodeAndCache(4479, 189059, 132);
	}

	public static string LoadString4480()
	{
		return StringCache[4480] ?? DecodeAndCache(4480, 189191, 137);
	}

	public static string LoadString4481()
	{
		return StringCache[4481] ?? DecodeAndCache(4481, 189328, 30);
	}

	public static string LoadString4482()
	{
		return StringCache[4482] ?? DecodeAndCache(4482, 189358, 116);
	}

	/// <summary>
	/// Count 239 spans 189474 to 189713, the start of LoadString4484.
	/// </summary>
	public static string LoadString4483()
	{
		return StringCache[4483] ?? DecodeAndCache(4483, 189474, 239);
	}

	public static string LoadString4484()
	{
		return StringCache[4484] ?? DecodeAndCache(4484, 189713, 48);
	}

	/// <summary>
	/// Count 133 from 189761 ends at 189894, and LoadString4486 then adds 147 to reach 190041.
	/// </summary>
	public static string LoadString4485()
	{
		return StringCache[4485] ?? DecodeAndCache(4485, 189761, 133);
	}

	public static string LoadString4486()
	{
		return StringCache[4486] ?? DecodeAndCache(4486, 189894, 147);
	}

	public static string LoadString4487()
	{
		return StringCache[4487] ?? DecodeAndCache(4487, 190041, 20);
	}

	public static string LoadString4488()
	{
		return StringCache[4488] ?? DecodeAndCache(4488, 190061, 58);
	}

	public static string LoadString4489()
	{
		return StringCache[4489] ?? DecodeAndCache(4489, 190119, 9);
	}

	public static string LoadString4490()
	{
		return StringCache[4490] ?? DecodeAndCache(4490, 190128, 23);
	}

	public static string LoadString4491()
	{
		return StringCache[4491] ?? DecodeAndCache(4491, 190151, 9);
	}

	public static string LoadString4492()
	{
		return StringCache[4492] ?? DecodeAndCache(4492, 190160, 36);
	}

	public static string LoadString4493()
	{
		return StringCache[4493] ?? DecodeAndCache(4493, 190196, 9);
	}

	public static string LoadString4494()
	{
		return StringCache[4494] ?? DecodeAndCache(4494, 190205, 19);
	}

	public static string LoadString4495()
	{
		return StringCache[4495] ?? DecodeAndCache(4495, 190224, 6);
	}

	public static string LoadString4496()
	{
		return StringCache[4496] ?? DecodeAndCache(4496, 190230, 69);
	}

	/// <summary>
	/// Count 218 runs from 190299 to 190517, where LoadString4498 starts.
	/// </summary>
	public static string LoadString4497()
	{
		return StringCache[4497] ?? DecodeAndCache(4497, 190299, 218);
	}

	public static string LoadString4498()
	{
		return StringCache[4498] ?? DecodeAndCache(4498, 190517, 11);
	}

	public static string LoadString4499()
	{
		return StringCache[4499] ?? DecodeAndCache(4499, 190528, 19);
	}

	/// <summary>
	/// 190547 + 16 = 190563. The start is reached by summing every earlier count in this range onto
	/// 178824, which is why the order of entries must stay as it is.
	/// </summary>
	public static string LoadString4500()
	{
		return StringCache[4500] ?? DecodeAndCache(4500, 190547, 16);
	}

	public static string LoadString4501()
	{
		return StringCache[4501] ?? DecodeAndCache(4501, 190563, 6);
	}

	public static string LoadString4502()
	{
		return StringCache[4502] ?? DecodeAndCache(4502, 190569, 10);
	}

	public static string LoadString4503()
	{
		return StringCache[4503] ?? DecodeAndCache(4503, 190579, 26);
	}

	public static string LoadString4504()
	{
		return StringCache[4504] ?? DecodeAndCache(4504, 190605, 7);
	}

	public static string LoadString4505()
	{
		return StringCache[4505] ?? DecodeAndCache(4505, 190612, 5);
	}

	public static string LoadString4506()
	{
		return StringCache[4506] ?? DecodeAndCache(4506, 190617, 6);
	}

	public static string LoadString4507()
	{
		return StringCache[4507] ?? DecodeAndCache(4507, 190623, 16);
	}

	public static string LoadString4508()
	{
		return StringCache[4508] ?? DecodeAndCache(4508, 190639, 23);
	}

	public static string LoadString4509()
	{
		return StringCache[4509] ?? DecodeAndCache(4509, 190662, 22);
	}

	public static string LoadString4510()
	{
		return StringCache[4510] ?? DecodeAndCache(4510, 190684, 18);
	}

	public static string LoadString4511()
	{
		return StringCache[4511] ?? DecodeAndCache(4511, 190702, 32);
	}

	public static string LoadString4512()
	{
		return StringCache[4512] ?? DecodeAndCache(4512, 190734, 38);
	}

	public static string LoadString4513()
	{
		return StringCache[4513] ?? DecodeAndCache(4513, 190772, 32);
	}

	public static string LoadString4514()
	{
		return StringCache[4514] ?? DecodeAndCache(4514, 190804, 39);
	}

	public static string LoadString4515()
	{
		return StringCache[4515] ?? DecodeAndCache(4515, 190843, 36);
	}

	public static string LoadString4516()
	{
		return StringCache[4516] ?? DecodeAndCache(4516, 190879, 23);
	}

	public static string LoadString4517()
	{
		return StringCache[4517] ?? DecodeAndCache(4517, 190902, 7);
	}

	public static string LoadString4518()
	{
		return StringCache[4518] ?? DecodeAndCache(4518, 190909, 9);
	}

	public static string LoadString4519()
	{
		return StringCache[4519] ?? DecodeAndCache(4519, 190918, 12);
	}

	public static string LoadString4520()
	{
		return StringCache[4520] ?? DecodeAndCache(4520, 190930, 13);
	}

	public static string LoadString4521()
	{
		return StringCache[4521] ?? DecodeAndCache(4521, 190943, 15);
	}

	public static string LoadString4522()
	{
		return StringCache[4522] ?? DecodeAndCache(4522, 190958, 16);
	}

	/// <summary>
	/// Three-unit entry from 190974 to 190977.
	/// </summary>
	public static string LoadString4523()
	{
		return StringCache[4523] ?? DecodeAndCache(4523, 190974, 3);
	}

	/// <summary>
	/// This method and LoadString4525 both have count 16: 190977 to 190993, then 190993 to 191009.
	/// </summary>
	public static string LoadString4524()
	{
		return StringCache[4524] ?? DecodeAndCache(4524, 190977, 16);
	}

	public static string LoadString4525()
	{
		return StringCache[4525] ?? DecodeAndCache(4525, 190993, 16);
	}

	public static string LoadString4526()
	{
		return StringCache[4526] ?? DecodeAndCache(4526, 191009, 17);
	}

	public static string LoadString4527()
	{
		return StringCache[4527] ?? DecodeAndCache(4527, 191026, 7);
	}

	public static string LoadString4528()
	{
		return StringCache[4528] ?? DecodeAndCache(4528, 191033, 12);
	}

	public static string LoadString4529()
	{
		return StringCache[4529] ?? DecodeAndCache(4529, 191045, 12);
	}

	public static string LoadString4530()
	{
		return StringCache[4530] ?? DecodeAndCache(4530, 191057, 6);
	}

	/// <summary>
	/// Three-unit entry: 191063 + 3 = 191066, the start of LoadString4532.
	/// </summary>
	public static string LoadString4531()
	{
		return StringCache[4531] ?? DecodeAndCache(4531, 191063, 3);
	}

	public static string LoadString4532()
	{
		return StringCache[4532] ?? DecodeAndCache(4532, 191066, 13);
	}

	public static string LoadString4533()
	{
		return StringCache[4533] ?? DecodeAndCache(4533, 191079, 12);
	}

	/// <summary>
	/// Equal counts again: 191091 to 191107 here, and 191107 to 191123 for LoadString4535.
	/// </summary>
	public static string LoadString4534()
	{
		return StringCache[4534] ?? DecodeAndCache(4534, 191091, 16);
	}

	public static string LoadString4535()
	{
		return StringCache[4535] ?? DecodeAndCache(4535, 191107, 16);
	}

	public static string LoadString4536()
	{
		return StringCache[4536] ?? DecodeAndCache(4536, 191123, 52);
	}

	public static string LoadString4537()
	{
		return StringCache[4537] ?? DecodeAndCache(4537, 191175, 39);
	}

	public static string LoadString4538()
	{
		return StringCache[4538] ?? DecodeAndCache(4538, 191214, 47);
	}

	public static string LoadString4539()
	{
		return StringCache[4539] ?? DecodeAndCache(4539, 191261, 45);
	}

	public static string LoadString4540()
	{
		return StringCache[4540] ?? DecodeAndCache(4540, 191306, 16);
	}

	public static string LoadString4541()
	{
		return StringCache[4541] ?? DecodeAndCache(4541, 191322, 10);
	}

	public static string LoadString4542()
	{
		return StringCache[4542] ?? DecodeAndCache(4542, 191332, 15);
	}

	/// <summary>
	/// Three units from 191347 to 191350, where LoadString4544 begins.
	/// </summary>
	public static string LoadString4543()
	{
		return StringCache[4543] ?? DecodeAndCache(4543, 191347, 3);
	}

	public static string LoadString4544()
	{
		return StringCache[4544] ?? DecodeAndCache(4544, 191350, 19);
	}

	public static string LoadString4545()
	{
		return StringCache[4545] ?? DecodeAndCache(4545, 191369, 6);
	}

	public static string LoadString4546()
	{
		return StringCache[4546] ?? DecodeAndCache(4546, 191375, 12);
	}

	public static string LoadString4547()
	{
		return StringCache[4547] ?? DecodeAndCache(4547, 191387, 7);
	}

	public static string LoadString4548()
	{
		return StringCache[4548] ?? DecodeAndCache(4548, 191394, 13);
	}

	public static string LoadString4549()
	{
		return StringCache[4549] ?? DecodeAndCache(4549, 191407, 19);
	}

	/// <summary>
	/// Two-unit entry: 191426 to 191428. The long LoadString4551 starts right after it.
	/// </summary>
	public static string LoadString4550()
	{
		return StringCache[4550] ?? DecodeAndCache(4550, 191426, 2);
	}

	/// <summary>
	/// 191428 + 174 = 191602, the start of LoadString4552.
	/// </summary>
	public static string LoadString4551()
	{
		return StringCache[4551] ?? DecodeAndCache(4551, 191428, 174);
	}

	public static string LoadString4552()
	{
		return StringCache[4552] ?? DecodeAndCache(4552, 191602, 9);
	}

	public static string LoadString4553()
	{
		return StringCache[4553] ?? DecodeAndCache(4553, 191611, 33);
	}

	public static string LoadString4554()
	{
		return StringCache[4554] ?? DecodeAndCache(4554, 191644, 4);
	}

	public static string LoadString4555()
	{
		return StringCache[4555] ?? DecodeAndCache(4555, 191648, 6);
	}

	public static string LoadString4556()
	{
		return StringCache[4556] ?? DecodeAndCache(4556, 191654, 7);
	}

	public static string LoadString4557()
	{
		return StringCache[4557] ?? DecodeAndCache(4557, 191661, 4);
	}

	public static string LoadString4558()
	{
		return StringCache[4558] ?? DecodeAndCache(4558, 191665, 6);
	}

	public static string LoadString4559()
	{
		return StringCache[4559] ?? DecodeAndCache(4559, 191671, 50);
	}

	/// <summary>
	/// Count 108 spans 191721 to 191829, the start of LoadString4561.
	/// </summary>
	public static string LoadString4560()
	{
		return StringCache[4560] ?? DecodeAndCache(4560, 191721, 108);
	}

	public static string LoadString4561()
	{
		return StringCache[4561] ?? DecodeAndCache(4561, 191829, 53);
	}

	public static string LoadString4562()
	{
		return StringCache[4562] ?? DecodeAndCache(4562, 191882, 62);
	}

	public static string LoadString4563()
	{
		return StringCache[4563] ?? DecodeAndCache(4563, 191944, 6);
	}

	/// <summary>
	/// Count 185 runs from 191950 to 192135, where LoadString4565 starts.
	/// </summary>
	public static string LoadString4564()
	{
		return StringCache[4564] ?? DecodeAndCache(4564, 191950, 185);
	}

	public static string LoadString4565()
	{
		return StringCache[4565] ?? DecodeAndCache(4565, 192135, 7);
	}

	public static string LoadString4566()
	{
		return StringCache[4566] ?? DecodeAndCache(4566, 192142, 8);
	}

	public static string LoadString4567()
	{
		return StringCache[4567] ?? DecodeAndCache(4567, 192150, 87);
	}

	public static string LoadString4568()
	{
		return StringCache[4568] ?? DecodeAndCache(4568, 192237, 36);
	}

	public static string LoadString4569()
	{
		return StringCache[4569] ?? DecodeAndCache(4569, 192273, 24);
	}

	public static string LoadString4570()
	{
		return StringCache[4570] ?? DecodeAndCache(4570, 192297, 20);
	}

	public static string LoadString4571()
	{
		return StringCache[4571] ?? DecodeAndCache(4571, 192317, 17);
	}

	public static string LoadString4572()
	{
		return StringCache[4572] ?? DecodeAndCache(4572, 192334, 18);
	}

	public static string LoadString4573()
	{
		return StringCache[4573] ?? DecodeAndCache(4573, 192352, 60);
	}

	public static string LoadString4574()
	{
		return StringCache[4574] ?? DecodeAndCache(4574, 192412, 49);
	}

	public static string LoadString4575()
	{
		return StringCache[4575] ?? DecodeAndCache(4575, 192461, 42);
	}

	public static string LoadString4576()
	{
		return StringCache[4576] ?? DecodeAndCache(4576, 192503, 39);
	}

	/// <summary>
	/// Count 131 ends at 192673, and LoadString4578 then adds 194 to reach 192867.
	/// </summary>
	public static string LoadString4577()
	{
		return StringCache[4577] ?? DecodeAndCache(4577, 192542, 131);
	}

	public static string LoadString4578()
	{
		return StringCache[4578] ?? DecodeAndCache(4578, 192673, 194);
	}

	public static string LoadString4579()
	{
		return StringCache[4579] ?? DecodeAndCache(4579, 192867, 9);
	}

	public static string LoadString4580()
	{
		return StringCache[4580] ?? DecodeAndCache(4580, 192876, 50);
	}

	public static string LoadString4581()
	{
		return StringCache[4581] ?? DecodeAndCache(4581, 192926, 45);
	}

	public static string LoadString4582()
	{
		return StringCache[4582] ?? DecodeAndCache(4582, 192971, 13);
	}

	public static string LoadString4583()
	{
		return StringCache[4583] ?? DecodeAndCache(4583, 192984, 33);
	}

	public static string LoadString4584()
	{
		return StringCache[4584] ?? DecodeAndCache(4584, 193017, 6);
	}

	public static string LoadString4585()
	{
		return StringCache[4585] ?? DecodeAndCache(4585, 193023, 8);
	}

	public static string LoadString4586()
	{
		return StringCache[4586] ?? DecodeAndCache(4586, 193031, 13);
	}

	public static string LoadString4587()
	{
		return StringCache[4587] ?? DecodeAndCache(4587, 193044, 18);
	}

	public static string LoadString4588()
	{
		return StringCache[4588] ?? DecodeAndCache(4588, 193062, 19);
	}

	public static string LoadString4589()
	{
		return StringCache[4589] ?? DecodeAndCache(4589, 193081, 12);
	}

	/// <summary>
	/// 193093 + 120 = 193213, the start of LoadString4591.
	/// </summary>
	public static string LoadString4590()
	{
		return StringCache[4590] ?? DecodeAndCache(4590, 193093, 120);
	}

	public static string LoadString4591()
	{
		return StringCache[4591] ?? DecodeAndCache(4591, 193213, 25);
	}

	/// <summary>
	/// Two three-unit entries in a row: 193238 to 193241 here, then 193241 to 193244 for
	/// LoadString4593.
	/// </summary>
	public static string LoadString4592()
	{
		return StringCache[4592] ?? DecodeAndCache(4592, 193238, 3);
	}

	public static string LoadString4593()
	{
		return StringCache[4593] ?? DecodeAndCache(4593, 193241, 3);
	}

	/// <summary>
	/// Count 141 runs from 193244 to 193385, where LoadString4595 begins.
	/// </summary>
	public static string LoadString4594()
	{
		return StringCache[4594] ?? DecodeAndCache(4594, 193244, 141);
	}

	public static string LoadString4595()
	{
		return StringCache[4595] ?? DecodeAndCache(4595, 193385, 59);
	}

	public static string LoadString4596()
	{
		return StringCache[4596] ?? DecodeAndCache(4596, 193444, 86);
	}

	public static string LoadString4597()
	{
		return StringCache[4597] ?? DecodeAndCache(4597, 193530, 44);
	}

	public static string LoadString4598()
	{
		return StringCache[4598] ?? DecodeAndCache(4598, 193574, 4);
	}

	public static string LoadString4599()
	{
		return StringCache[4599] ?? DecodeAndCache(4599, 193578, 6);
	}

	/// <summary>
	/// 193584 + 18 = 193602, the start of LoadString4601.
	/// </summary>
	public static string LoadString4600()
	{
		return StringCache[4600] ?? DecodeAndCache(4600, 193584, 18);
	}

	public static string LoadString4601()
	{
		return StringCache[4601] ?? DecodeAndCache(4601, 193602, 12);
	}

	public static string LoadString4602()
	{
		return StringCache[4602] ?? DecodeAndCache(4602, 193614, 11);
	}

	public static string LoadString4603()
	{
		return StringCache[4603] ?? DecodeAndCache(4603, 193625, 29);
	}

	public static string LoadString4604()
	{
		return StringCache[4604] ?? DecodeAndCache(4604, 193654, 4);
	}

	public static string LoadString4605()
	{
		return StringCache[4605] ?? DecodeAndCache(4605, 193658, 43);
	}

	public static string LoadString4606()
	{
		return StringCache[4606] ?? DecodeAndCache(4606, 193701, 4);
	}

	public static string LoadString4607()
	{
		return StringCache[4607] ?? DecodeAndCache(4607, 193705, 15);
	}

	/// <summary>
	/// Count 82 spans 193720 to 193802, the start of LoadString4609.
	/// </summary>
	public static string LoadString4608()
	{
		return StringCache[4608] ?? DecodeAndCache(4608, 193720, 82);
	}

	public static string LoadString4609()
	{
		return StringCache[4609] ?? DecodeAndCache(4609, 193802, 18);
	}

	public static string LoadString4610()
	{
		return StringCache[4610] ?? DecodeAndCache(4610, 193820, 5);
	}

	public static string LoadString4611()
	{
		return StringCache[4611] ?? DecodeAndCache(4611, 193825, 15);
	}

	public static string LoadString4612()
	{
		return StringCache[4612] ?? DecodeAndCache(4612, 193840, 20);
	}

	public static string LoadString4613()
	{
		return StringCache[4613] ?? DecodeAndCache(4613, 193860, 36);
	}

	public static string LoadString4614()
	{
		return StringCache[4614] ?? DecodeAndCache(4614, 193896, 33);
	}

	public static string LoadString4615()
	{
		return StringCache[4615] ?? DecodeAndCache(4615, 193929, 9);
	}

	public static string LoadString4616()
	{
		return StringCache[4616] ?? DecodeAndCache(4616, 193938, 10);
	}

	public static string LoadString4617()
	{
		return StringCache[4617] ?? DecodeAndCache(4617, 193948, 8);
	}

	public static string LoadString4618()
	{
		return StringCache[4618] ?? DecodeAndCache(4618, 193956, 7);
	}

	public static string LoadString4619()
	{
		return StringCache[4619] ?? DecodeAndCache(4619, 193963, 10);
	}

	public static string LoadString4620()
	{
		return StringCache[4620] ?? DecodeAndCache(4620, 193973, 11);
	}

	public static string LoadString4621()
	{
		return StringCache[4621] ?? DecodeAndCache(4621, 193984, 9);
	}

	public static string LoadString4622()
	{
		return StringCache[4622] ?? DecodeAndCache(4622, 193993, 16);
	}

	public static string LoadString4623()
	{
		return StringCache[4623] ?? DecodeAndCache(4623, 194009, 11);
	}

	public static string LoadString4624()
	{
		return StringCache[4624] ?? DecodeAndCache(4624, 194020, 14);
	}

	public static string LoadString4625()
	{
		return StringCache[4625] ?? DecodeAndCache(4625, 194034, 19);
	}

	/// <summary>
	/// 194053 + 52 = 194105, the start of LoadString4627.
	/// </summary>
	public static string LoadString4626()
	{
		return StringCache[4626] ?? DecodeAndCache(4626, 194053, 52);
	}

	public static string LoadString4627()
	{
		return StringCache[4627] ?? DecodeAndCache(4627, 194105, 23);
	}

	public static string LoadString4628()
	{
		return StringCache[4628] ?? DecodeAndCache(4628, 194128, 4);
	}

	public static string LoadString4629()
	{
		return StringCache[4629] ?? DecodeAndCache(4629, 194132, 9);
	}

	/// <summary>
	/// Highest number in this range. Its span, 194141 + 10, ends at 194151, and 194151 − 178824 =
	/// 15327 equals the sum of all 349 counts here. That sum is a quick check after editing any
	/// start or count.
	/// </summary>
	public static string LoadString4630()
	{
		// Same lookup as in every other method. Once slot 4630 holds a non-null value, later calls
		// return it without passing 194141 and 10 to DecodeAndCache again.
		return StringCache[4630] ?? DecodeAndCache(4630, 194141, 10);
	}
}
