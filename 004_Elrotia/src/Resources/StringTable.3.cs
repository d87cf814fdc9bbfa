/*
 * Serves strings 4631 through 4959, one static accessor per id, each tied to a slot in StringCache
 * and to a fixed slice given by a start offset and a length. An accessor first reads StringCache
 * at its own id, and only a null slot sends the id, start and length on to DecodeAndCache, whose
 * result becomes the return value. The slices lie end to end in id order, so each start is the
 * previous start plus the previous length. The 329 entries cover offsets 194151 up to 203501. No
 * call order is needed: any accessor may run first, and StringCache is the only state they share.
 */
namespace Resources;

internal partial class StringTable
{
	/// <summary>
	/// The id appears twice and the two copies must match. The first picks the StringCache slot
	/// that is tested, and the second is what DecodeAndCache receives, so a mismatch would test one
	/// slot while asking for another id. Because the test is ??, only null counts as missing: a
	/// slot holding any string, the empty string included, is returned without reaching
	/// DecodeAndCache. This slice starts at 194151 and runs 13 units.
	/// </summary>
	public static string Text4631() => StringCache[4631] ?? DecodeAndCache(4631, 194151, 13);
	/// <summary>
	/// Start 194164 is the previous start 194151 plus its length 13. Every start in this table is
	/// derived that way, so changing one length without shifting all later starts would make
	/// neighbouring slices overlap or leave a gap between them.
	/// </summary>
	public static string Text4632() => StringCache[4632] ?? DecodeAndCache(4632, 194164, 38);
	public static string Text4633() => StringCache[4633] ?? DecodeAndCache(4633, 194202, 30);
	/// <summary>
	/// A length of 64 from 194232 ends at 194296, which is exactly where entry 4635 begins with its
	/// 6 units. The table is a single run with no padding between strings.
	/// </summary>
	public static string Text4634() => StringCache[4634] ?? DecodeAndCache(4634, 194232, 64);
	public static string Text4635() => StringCache[4635] ?? DecodeAndCache(4635, 194296, 6);
	public static string Text4636() => StringCache[4636] ?? DecodeAndCache(4636, 194302, 14);
	public static string Text4637() => StringCache[4637] ?? DecodeAndCache(4637, 194316, 20);
	public static string Text4638() => StringCache[4638] ?? DecodeAndCache(4638, 194336, 12);
	/// <summary>
	/// The read of StringCache happens before DecodeAndCache is considered, so any exception from
	/// that indexer reaches the caller directly and no slice is read. Here a non-null slot for 4639
	/// is returned without its start 194348 or length 5 being used at all.
	/// </summary>
	public static string Text4639() => StringCache[4639] ?? DecodeAndCache(4639, 194348, 5);
	public static string Text4640() => StringCache[4640] ?? DecodeAndCache(4640, 194353, 10);
	public static string Text4641() => StringCache[4641] ?? DecodeAndCache(4641, 194363, 10);
	public static string Text4642() => StringCache[4642] ?? DecodeAndCache(4642, 194373, 6);
	public static string Text4643() => StringCache[4643] ?? DecodeAndCache(4643, 194379, 11);
	public static string Text4644() => StringCache[4644] ?? DecodeAndCache(4644, 194390, 13);
	public static string Text4645() => StringCache[4645] ?? DecodeAndCache(4645, 194403, 8);
	/// <summary>
	/// Entries 4646 and 4647 both have length 7 but occupy separate slices, 194411 to 194418 and
	/// 194418 to 194425. Equal lengths say nothing about equal content, and each id keeps its own
	/// cache slot.
	/// </summary>
	public static string Text4646() => StringCache[4646] ?? DecodeAndCache(4646, 194411, 7);
	public static string Text4647() => StringCache[4647] ?? DecodeAndCache(4647, 194418, 7);
	public static string Text4648() => StringCache[4648] ?? DecodeAndCache(4648, 194425, 12);
	public static string Text4649() => StringCache[4649] ?? DecodeAndCache(4649, 194437, 9);
	public static string Text4650() => StringCache[4650] ?? DecodeAndCache(4650, 194446, 12);
	public static string Text4651() => StringCache[4651] ?? DecodeAndCache(4651, 194458, 10);
	public static string Text4652() => StringCache[4652] ?? DecodeAndCache(4652, 194468, 12);
	public static string Text4653() => StringCache[4653] ?? DecodeAndCache(4653, 194480, 14);
	public static string Text4654() => StringCache[4654] ?? DecodeAndCache(4654, 194494, 12);
	public static string Text4655() => StringCache[4655] ?? DecodeAndCache(4655, 194506, 10);
	public static string Text4656() => StringCache[4656] ?? DecodeAndCache(4656, 194516, 20);
	public static string Text4657() => StringCache[4657] ?? DecodeAndCache(4657, 194536, 11);
	/// <summary>
	/// One of the shorter slices, 4 units from 194547, ends at 194551. That is the start of entry
	/// 4659.
	/// </summary>
	public static string Text4658() => StringCache[4658] ?? DecodeAndCache(4658, 194547, 4);
	public static string Text4659() => StringCache[4659] ?? DecodeAndCache(4659, 194551, 8);
	public static string Text4660() => StringCache[4660] ?? DecodeAndCache(4660, 194559, 10);
	/// <summary>
	/// Length 56 from 194569 gives 194625, the start of entry 4662. That entry's 68 units then end
	/// at 194693, where entry 4663 begins. Long and short entries follow the same rule.
	/// </summary>
	public static string Text4661() => StringCache[4661] ?? DecodeAndCache(4661, 194569, 56);
	public static string Text4662() => StringCache[4662] ?? DecodeAndCache(4662, 194625, 68);
	public static string Text4663() => StringCache[4663] ?? DecodeAndCache(4663, 194693, 7);
	public static string Text4664() => StringCache[4664] ?? DecodeAndCache(4664, 194700, 7);
	public static string Text4665() => StringCache[4665] ?? DecodeAndCache(4665, 194707, 10);
	public static string Text4666() => StringCache[4666] ?? DecodeAndCache(4666, 194717, 12);
	public static string Text4667() => StringCache[4667] ?? DecodeAndCache(4667, 194729, 12);
	public static string Text4668() => StringCache[4668] ?? DecodeAndCache(4668, 194741, 69);
	public static string Text4669() => StringCache[4669] ?? DecodeAndCache(4669, 194810, 74);
	public static string Text4670() => StringCache[4670] ?? DecodeAndCache(4670, 194884, 65);
	public static string Text4671() => StringCache[4671] ?? DecodeAndCache(4671, 194949, 76);
	public static string Text4672() => StringCache[4672] ?? DecodeAndCache(4672, 195025, 72);
	public static string Text4673() => StringCache[4673] ?? DecodeAndCache(4673, 195097, 72);
	public static string Text4674() => StringCache[4674] ?? DecodeAndCache(4674, 195169, 40);
	/// <summary>
	/// The first slice in this range longer than 100 units: 195209 plus 103 is 195312, the start of
	/// entry 4676. Length is taken as given, with no cap applied in the accessor.
	/// </summary>
	public static string Text4675() => StringCache[4675] ?? DecodeAndCache(4675, 195209, 103);
	public static string Text4676() => StringCache[4676] ?? DecodeAndCache(4676, 195312, 75);
	public static string Text4677() => StringCache[4677] ?? DecodeAndCache(4677, 195387, 64);
	public static string Text4678() => StringCache[4678] ?? DecodeAndCache(4678, 195451, 88);
	public static string Text4679() => StringCache[4679] ?? DecodeAndCache(4679, 195539, 27);
	public static string Text4680() => StringCache[4680] ?? DecodeAndCache(4680, 195566, 33);
	public static string Text4681() => StringCache[4681] ?? DecodeAndCache(4681, 195599, 65);
	public static string Text4682() => StringCache[4682] ?? DecodeAndCache(4682, 195664, 35);
	public static string Text4683() => StringCache[4683] ?? DecodeAndCache(4683, 195699, 62);
	public static string Text4684() => StringCache[4684] ?? DecodeAndCache(4684, 195761, 64);
	public static string Text4685() => StringCache[4685] ?? DecodeAndCache(4685, 195825, 7);
	public static string Text4686() => StringCache[4686] ?? DecodeAndCache(4686, 195832, 15);
	public static string Text4687() => StringCache[4687] ?? DecodeAndCache(4687, 195847, 9);
	public static string Text4688() => StringCache[4688] ?? DecodeAndCache(4688, 195856, 10);
	public static string Text4689() => StringCache[4689] ?? DecodeAndCache(4689, 195866, 9);
	public static string Text4690() => StringCache[4690] ?? DecodeAndCache(4690, 195875, 13);
	public static string Text4691() => StringCache[4691] ?? DecodeAndCache(4691, 195888, 11);
	public static string Text4692() => StringCache[4692] ?? DecodeAndCache(4692, 195899, 9);
	public static string Text4693() => StringCache[4693] ?? DecodeAndCache(4693, 195908, 9);
	public static string Text4694() => StringCache[4694] ?? DecodeAndCache(4694, 195917, 5);
	public static string Text4695() => StringCache[4695] ?? DecodeAndCache(4695, 195922, 11);
	public static string Text4696() => StringCache[4696] ?? DecodeAndCache(4696, 195933, 8);
	public static string Text4697() => StringCache[4697] ?? DecodeAndCache(4697, 195941, 11);
	public static string Text4698() => StringCache[4698] ?? DecodeAndCache(4698, 195952, 11);
	public static string Text4699() => StringCache[4699] ?? DecodeAndCache(4699, 195963, 15);
	/// <summary>
	/// Halfway markers help when checking edits. Entry 4700 starts at 195978, so the 69 entries
	/// from 4631 through 4699 take 195978 − 194151 = 1827 units together.
	/// </summary>
	public static string Text4700() => StringCache[4700] ?? DecodeAndCache(4700, 195978, 4);
	public static string Text4701() => StringCache[4701] ?? DecodeAndCache(4701, 195982, 52);
	public static string Text4702() => StringCache[4702] ?? DecodeAndCache(4702, 196034, 15);
	public static string Text4703() => StringCache[4703] ?? DecodeAndCache(4703, 196049, 76);
	public static string Text4704() => StringCache[4704] ?? DecodeAndCache(4704, 196125, 51);
	public static string Text4705() => StringCache[4705] ?? DecodeAndCache(4705, 196176, 29);
	public static string Text4706() => StringCache[4706] ?? DecodeAndCache(4706, 196205, 17);
	public static string Text4707() => StringCache[4707] ?? DecodeAndCache(4707, 196222, 37);
	/// <summary>
	/// A 3-unit slice, from 196259 to 196262. Each id in the table appears in exactly one accessor.
	/// Two accessors with the same id would share one StringCache slot, so once that slot was
	/// non-null both would return its contents whatever their own start and length.
	/// </summary>
	public static string Text4708() => StringCache[4708] ?? DecodeAndCache(4708, 196259, 3);
	public static string Text4709() => StringCache[4709] ?? DecodeAndCache(4709, 196262, 7);
	public static string Text4710() => StringCache[4710] ?? DecodeAndCache(4710, 196269, 6);
	public static string Text4711() => StringCache[4711] ?? DecodeAndCache(4711, 196275, 6);
	public static string Text4712() => StringCache[4712] ?? DecodeAndCache(4712, 196281, 10);
	public static string Text4713() => StringCache[4713] ?? DecodeAndCache(4713, 196291, 9);
	public static string Text4714() => StringCache[4714] ?? DecodeAndCache(4714, 196300, 14);
	/// <summary>
	/// Length 2 from 196314 ends at 196316, where entry 4716 starts. The arithmetic holds for very
	/// short slices just as for long ones.
	/// </summary>
	public static string Text4715() => StringCache[4715] ?? DecodeAndCache(4715, 196314, 2);
	public static string Text4716() => StringCache[4716] ?? DecodeAndCache(4716, 196316, 9);
	public static string Text4717() => StringCache[4717] ?? DecodeAndCache(4717, 196325, 11);
	public static string Text4718() => StringCache[4718] ?? DecodeAndCache(4718, 196336, 10);
	public static string Text4719() => StringCache[4719] ?? DecodeAndCache(4719, 196346, 10);
	public static string Text4720() => StringCache[4720] ?? DecodeAndCache(4720, 196356, 15);
	public static string Text4721() => StringCache[4721] ?? DecodeAndCache(4721, 196371, 14);
	public static string Text4722() => StringCache[4722] ?? DecodeAndCache(4722, 196385, 12);
	public static string Text4723() => StringCache[4723] ?? DecodeAndCache(4723, 196397, 13);
	public static string Text4724() => StringCache[4724] ?? DecodeAndCache(4724, 196410, 10);
	public static string Text4725() => StringCache[4725] ?? DecodeAndCache(4725, 196420, 11);
	public static string Text4726() => StringCache[4726] ?? DecodeAndCache(4726, 196431, 12);
	public static string Text4727() => StringCache[4727] ?? DecodeAndCache(4727, 196443, 13);
	public static string Text4728() => StringCache[4728] ?? DecodeAndCache(4728, 196456, 20);
	public static string Text4729() => StringCache[4729] ?? DecodeAndCache(4729, 196476, 17);
	public static string Text4730() => StringCache[4730] ?? DecodeAndCache(4730, 196493, 6);
	public static string Text4731() => StringCache[4731] ?? DecodeAndCache(4731, 196499, 8);
	public static string Text4732() => StringCache[4732] ?? DecodeAndCache(4732, 196507, 7);
	public static string Text4733() => StringCache[4733] ?? DecodeAndCache(4733, 196514, 7);
	public static string Text4734() => StringCache[4734] ?? DecodeAndCache(4734, 196521, 10);
	public static string Text4735() => StringCache[4735] ?? DecodeAndCache(4735, 196531, 10);
	public static string Text4736() => StringCache[4736] ?? DecodeAndCache(4736, 196541, 11);
	public static string Text4737() => StringCache[4737] ?? DecodeAndCache(4737, 196552, 21);
	/// <summary>
	/// 196573 plus 105 gives 196678, the start of entry 4739. Entries of this size sit between runs
	/// of short ones without any change in how they are addressed.
	/// </summary>
	public static string Text4738() => StringCache[4738] ?? DecodeAndCache(4738, 196573, 105);
	public static string Text4739() => StringCache[4739] ?? DecodeAndCache(4739, 196678, 10);
	public static string Text4740() => StringCache[4740] ?? DecodeAndCache(4740, 196688, 9);
	public static string Text4741() => StringCache[4741] ?? DecodeAndCache(4741, 196697, 9);
	public static string Text4742() => StringCache[4742] ?? DecodeAndCache(4742, 196706, 10);
	public static string Text4743() => StringCache[4743] ?? DecodeAndCache(4743, 196716, 9);
	public static string Text4744() => StringCache[4744] ?? DecodeAndCache(4744, 196725, 9);
	public static string Text4745() => StringCache[4745] ?? DecodeAndCache(4745, 196734, 65);
	public static string Text4746() => StringCache[4746] ?? DecodeAndCache(4746, 196799, 38);
	public static string Text4747() => StringCache[4747] ?? DecodeAndCache(4747, 196837, 45);
	public static string Text4748() => StringCache[4748] ?? DecodeAndCache(4748, 196882, 24);
	public static string Text4749() => StringCache[4749] ?? DecodeAndCache(4749, 196906, 88);
	public static string Text4750() => StringCache[4750] ?? DecodeAndCache(4750, 196994, 16);
	public static string Text4751() => StringCache[4751] ?? DecodeAndCache(4751, 197010, 17);
	public static string Text4752() => StringCache[4752] ?? DecodeAndCache(4752, 197027, 44);
	public static string Text4753() => StringCache[4753] ?? DecodeAndCache(4753, 197071, 40);
	public static string Text4754() => StringCache[4754] ?? DecodeAndCache(4754, 197111, 3);
	public static string Text4755() => StringCache[4755] ?? DecodeAndCache(4755, 197114, 12);
	public static string Text4756() => StringCache[4756] ?? DecodeAndCache(4756, 197126, 8);
	public static string Text4757() => StringCache[4757] ?? DecodeAndCache(4757, 197134, 5);
	public static string Text4758() => StringCache[4758] ?? DecodeAndCache(4758, 197139, 8);
	public static string Text4759() => StringCache[4759] ?? DecodeAndCache(4759, 197147, 9);
	/// <summary>
	/// Exactly 100 units, from 197156 to 197256. The next three entries, 76, 68 and 67 long, then
	/// continue from 197256 to 197467.
	/// </summary>
	public static string Text4760() => StringCache[4760] ?? DecodeAndCache(4760, 197156, 100);
	public static string Text4761() => StringCache[4761] ?? DecodeAndCache(4761, 197256, 76);
	public static string Text4762() => StringCache[4762] ?? DecodeAndCache(4762, 197332, 68);
	public static string Text4763() => StringCache[4763] ?? DecodeAndCache(4763, 197400, 67);
	public static string Text4764() => StringCache[4764] ?? DecodeAndCache(4764, 197467, 10);
	public static string Text4765() => StringCache[4765] ?? DecodeAndCache(4765, 197477, 11);
	public static string Text4766() => StringCache[4766] ?? DecodeAndCache(4766, 197488, 13);
	public static string Text4767() => StringCache[4767] ?? DecodeAndCache(4767, 197501, 10);
	public static string Text4768() => StringCache[4768] ?? DecodeAndCache(4768, 197511, 8);
	public static string Text4769() => StringCache[4769] ?? DecodeAndCache(4769, 197519, 6);
	public static string Text4770() => StringCache[4770] ?? DecodeAndCache(4770, 197525, 9);
	public static string Text4771() => StringCache[4771] ?? DecodeAndCache(4771, 197534, 8);
	public static string Text4772() => StringCache[4772] ?? DecodeAndCache(4772, 197542, 12);
	public static string Text4773() => StringCache[4773] ?? DecodeAndCache(4773, 197554, 10);
	public static string Text4774() => StringCache[4774] ?? DecodeAndCache(4774, 197564, 11);
	public static string Text4775() => StringCache[4775] ?? DecodeAndCache(4775, 197575, 48);
	public static string Text4776() => StringCache[4776] ?? DecodeAndCache(4776, 197623, 22);
	public static string Text4777() => StringCache[4777] ?? DecodeAndCache(4777, 197645, 13);
	public static string Text4778() => StringCache[4778] ?? DecodeAndCache(4778, 197658, 14);
	public static string Text4779() => StringCache[4779] ?? DecodeAndCache(4779, 197672, 60);
	public static string Text4780() => StringCache[4780] ?? DecodeAndCache(4780, 197732, 58);
	public static string Text4781() => StringCache[4781] ?? DecodeAndCache(4781, 197790, 24);
	public static string Text4782() => StringCache[4782] ?? DecodeAndCache(4782, 197814, 37);
	public static string Text4783() => StringCache[4783] ?? DecodeAndCache(4783, 197851, 67);
	public static string Text4784() => StringCache[4784] ?? DecodeAndCache(4784, 197918, 15);
	public static string Text4785() => StringCache[4785] ?? DecodeAndCache(4785, 197933, 7);
	public static string Text4786() => StringCache[4786] ?? DecodeAndCache(4786, 197940, 12);
	public static string Text4787() => StringCache[4787] ?? DecodeAndCache(4787, 197952, 22);
	public static string Text4788() => StringCache[4788] ?? DecodeAndCache(4788, 197974, 24);
	public static string Text4789() => StringCache[4789] ?? DecodeAndCache(4789, 197998, 54);
	public static string Text4790() => StringCache[4790] ?? DecodeAndCache(4790, 198052, 10);
	public static string Text4791() => StringCache[4791] ?? DecodeAndCache(4791, 198062, 14);
	public static string Text4792() => StringCache[4792] ?? DecodeAndCache(4792, 198076, 12);
	public static string Text4793() => StringCache[4793] ?? DecodeAndCache(4793, 198088, 11);
	public static string Text4794() => StringCache[4794] ?? DecodeAndCache(4794, 198099, 14);
	public static string Text4795() => StringCache[4795] ?? DecodeAndCache(4795, 198113, 63);
	public static string Text4796() => StringCache[4796] ?? DecodeAndCache(4796, 198176, 45);
	public static string Text4797() => StringCache[4797] ?? DecodeAndCache(4797, 198221, 42);
	public static string Text4798() => StringCache[4798] ?? DecodeAndCache(4798, 198263, 25);
	public static string Text4799() => StringCache[4799] ?? DecodeAndCache(4799, 198288, 67);
	/// <summary>
	/// Entry 4800 starts at 198355. Counting from 4700 at 195978, the hundred entries 4700 through
	/// 4799 take 2377 units, which is more per entry than the first 69 entries used.
	/// </summary>
	public static string Text4800() => StringCache[4800] ?? DecodeAndCache(4800, 198355, 42);
	public static string Text4801() => StringCache[4801] ?? DecodeAndCache(4801, 198397, 35);
	public static string Text4802() => StringCache[4802] ?? DecodeAndCache(4802, 198432, 13);
	public static string Text4803() => StringCache[4803] ?? DecodeAndCache(4803, 198445, 58);
	public static string Text4804() => StringCache[4804] ?? DecodeAndCache(4804, 198503, 15);
	public static string Text4805() => StringCache[4805] ?? DecodeAndCache(4805, 198518, 11);
	public static string Text4806() => StringCache[4806] ?? DecodeAndCache(4806, 198529, 18);
	public static string Text4807() => StringCache[4807] ?? DecodeAndCache(4807, 198547, 32);
	public static string Text4808() => StringCache[4808] ?? DecodeAndCache(4808, 198579, 41);
	public static string Text4809() => StringCache[4809] ?? DecodeAndCache(4809, 198620, 3);
	public static string Text4810() => StringCache[4810] ?? DecodeAndCache(4810, 198623, 23);
	public static string Text4811() => StringCache[4811] ?? DecodeAndCache(4811, 198646, 38);
	public static string Text4812() => StringCache[4812] ?? DecodeAndCache(4812, 198684, 11);
	public static string Text4813() => StringCache[4813] ?? DecodeAndCache(4813, 198695, 78);
	public static string Text4814() => StringCache[4814] ?? DecodeAndCache(4814, 198773, 42);
	public static string Text4815() => StringCache[4815] ?? DecodeAndCache(4815, 198815, 21);
	public static string Text4816() => StringCache[4816] ?? DecodeAndCache(4816, 198836, 35);
	public static string Text4817() => StringCache[4817] ?? DecodeAndCache(4817, 198871, 75);
	public static string Text4818() => StringCache[4818] ?? DecodeAndCache(4818, 198946, 53);
	public static string Text4819() => StringCache[4819] ?? DecodeAndCache(4819, 198999, 16);
	public static string Text4820() => StringCache[4820] ?? DecodeAndCache(4820, 199015, 15);
	public static string Text4821() => StringCache[4821] ?? DecodeAndCache(4821, 199030, 38);
	public static string Text4822() => StringCache[4822] ?? DecodeAndCache(4822, 199068, 19);
	/// <summary>
	/// Entries 4823 and 4824 are back to back: 199087 plus 113 is 199200, and 199200 plus 152 is
	/// 199352, the start of entry 4825. Whatever DecodeAndCache does with a slice, it is handed
	/// only that slice's own start and length.
	/// </summary>
	public static string Text4823() => StringCache[4823] ?? DecodeAndCache(4823, 199087, 113);
	public static string Text4824() => StringCache[4824] ?? DecodeAndCache(4824, 199200, 152);
	public static string Text4825() => StringCache[4825] ?? DecodeAndCache(4825, 199352, 7);
	public static string Text4826() => StringCache[4826] ?? DecodeAndCache(4826, 199359, 37);
	public static string Text4827() => StringCache[4827] ?? DecodeAndCache(4827, 199396, 76);
	public static string Text4828() => StringCache[4828] ?? DecodeAndCache(4828, 199472, 11);
	public static string Text4829() => StringCache[4829] ?? DecodeAndCache(4829, 199483, 64);
	/// <summary>
	/// Entries 4830 and 4831 are each 6 units, at 199547 and 199553, and the next start is 199559.
	/// The start offset alone tells the entries apart.
	/// </summary>
	public static string Text4830() => StringCache[4830] ?? DecodeAndCache(4830, 199547, 6);
	public static string Text4831() => StringCache[4831] ?? DecodeAndCache(4831, 199553, 6);
	public static string Text4832() => StringCache[4832] ?? DecodeAndCache(4832, 199559, 5);
	public static string Text4833() => StringCache[4833] ?? DecodeAndCache(4833, 199564, 12);
	public static string Text4834() => StringCache[4834] ?? DecodeAndCache(4834, 199576, 9);
	public static string Text4835() => StringCache[4835] ?? DecodeAndCache(4835, 199585, 8);
	public static string Text4836() => StringCache[4836] ?? DecodeAndCache(4836, 199593, 18);
	public static string Text4837() => StringCache[4837] ?? DecodeAndCache(4837, 199611, 23);
	public static string Text4838() => StringCache[4838] ?? DecodeAndCache(4838, 199634, 60);
	public static string Text4839() => StringCache[4839] ?? DecodeAndCache(4839, 199694, 14);
	public static string Text4840() => StringCache[4840] ?? DecodeAndCache(4840, 199708, 43);
	public static string Text4841() => StringCache[4841] ?? DecodeAndCache(4841, 199751, 52);
	public static string Text4842() => StringCache[4842] ?? DecodeAndCache(4842, 199803, 42);
	/// <summary>
	/// 199845 plus 104 is 199949, where entry 4844 starts. A slot is only ever tested for null, so
	/// a length this size costs the same as any other once the slot holds a value.
	/// </summary>
	public static string Text4843() => StringCache[4843] ?? DecodeAndCache(4843, 199845, 104);
	public static string Text4844() => StringCache[4844] ?? DecodeAndCache(4844, 199949, 14);
	public static string Text4845() => StringCache[4845] ?? DecodeAndCache(4845, 199963, 16);
	public static string Text4846() => StringCache[4846] ?? DecodeAndCache(4846, 199979, 60);
	public static string Text4847() => StringCache[4847] ?? DecodeAndCache(4847, 200039, 21);
	public static string Text4848() => StringCache[4848] ?? DecodeAndCache(4848, 200060, 37);
	public static string Text4849() => StringCache[4849] ?? DecodeAndCache(4849, 200097, 50);
	public static string Text4850() => StringCache[4850] ?? DecodeAndCache(4850, 200147, 53);
	public static string Text4851() => StringCache[4851] ?? DecodeAndCache(4851, 200200, 52);
	public static string Text4852() => StringCache[4852] ?? DecodeAndCache(4852, 200252, 41);
	public static string Text4853() => StringCache[4853] ?? DecodeAndCache(4853, 200293, 68);
	public static string Text4854() => StringCache[4854] ?? DecodeAndCache(4854, 200361, 39);
	public static string Text4855() => StringCache[4855] ?? DecodeAndCache(4855, 200400, 65);
	public static string Text4856() => StringCache[4856] ?? DecodeAndCache(4856, 200465, 38);
	public static string Text4857() => StringCache[4857] ?? DecodeAndCache(4857, 200503, 43);
	public static string Text4858() => StringCache[4858] ?? DecodeAndCache(4858, 200546, 58);
	public static string Text4859() => StringCache[4859] ?? DecodeAndCache(4859, 200604, 15);
	public static string Text4860() => StringCache[4860] ?? DecodeAndCache(4860, 200619, 64);
	public static string Text4861() => StringCache[4861] ?? DecodeAndCache(4861, 200683, 5);
	public static string Text4862() => StringCache[4862] ?? DecodeAndCache(4862, 200688, 56);
	/// <summary>
	/// A 3-unit slice at 200744 sits between entries of 56 and 44. The nearby 5-unit entries 4861,
	/// 4865 and 4867 also sit between long ones, and each still starts exactly where its
	/// predecessor ends.
	/// </summary>
	public static string Text4863() => StringCache[4863] ?? DecodeAndCache(4863, 200744, 3);
	public static string Text4864() => StringCache[4864] ?? DecodeAndCache(4864, 200747, 44);
	public static string Text4865() => StringCache[4865] ?? DecodeAndCache(4865, 200791, 5);
	public static string Text4866() => StringCache[4866] ?? DecodeAndCache(4866, 200796, 109);
	public static string Text4867() => StringCache[4867] ?? DecodeAndCache(4867, 200905, 5);
	public static string Text4868() => StringCache[4868] ?? DecodeAndCache(4868, 200910, 80);
	public static string Text4869() => StringCache[4869] ?? DecodeAndCache(4869, 200990, 87);
	/// <summary>
	/// 201077 plus 166 reaches 201243, and entry 4871's 111 units then run to 201354. These are
	/// among the longest slices in the table.
	/// </summary>
	public static string Text4870() => StringCache[4870] ?? DecodeAndCache(4870, 201077, 166);
	public static string Text4871() => StringCache[4871] ?? DecodeAndCache(4871, 201243, 111);
	public static string Text4872() => StringCache[4872] ?? DecodeAndCache(4872, 201354, 17);
	public static string Text4873() => StringCache[4873] ?? DecodeAndCache(4873, 201371, 22);
	public static string Text4874() => StringCache[4874] ?? DecodeAndCache(4874, 201393, 30);
	public static string Text4875() => StringCache[4875] ?? DecodeAndCache(4875, 201423, 28);
	public static string Text4876() => StringCache[4876] ?? DecodeAndCache(4876, 201451, 31);
	public static string Text4877() => StringCache[4877] ?? DecodeAndCache(4877, 201482, 10);
	public static string Text4878() => StringCache[4878] ?? DecodeAndCache(4878, 201492, 12);
	public static string Text4879() => StringCache[4879] ?? DecodeAndCache(4879, 201504, 108);
	/// <summary>
	/// The longest slice here, 168 units from 201612 to 201780. Entry 4879 before it ends at 201504
	/// + 108 = 201612, and entry 4881 after it begins at 201780.
	/// </summary>
	public static string Text4880() => StringCache[4880] ?? DecodeAndCache(4880, 201612, 168);
	public static string Text4881() => StringCache[4881] ?? DecodeAndCache(4881, 201780, 54);
	/// <summary>
	/// The shortest slice in the table, a single unit at 201834. The accessor applies no minimum
	/// length, and no entry here has length 0.
	/// </summary>
	public static string Text4882() => StringCache[4882] ?? DecodeAndCache(4882, 201834, 1);
	/// <summary>
	/// Entries 4883, 4884 and 4885 are 2 units each, at 201835, 201837 and 201839. The run then
	/// ends at 201841, where entry 4886 starts.
	/// </summary>
	public static string Text4883() => StringCache[4883] ?? DecodeAndCache(4883, 201835, 2);
	public static string Text4884() => StringCache[4884] ?? DecodeAndCache(4884, 201837, 2);
	public static string Text4885() => StringCache[4885] ?? DecodeAndCache(4885, 201839, 2);
	public static string Text4886() => StringCache[4886] ?? DecodeAndCache(4886, 201841, 4);
	public static string Text4887() => StringCache[4887] ?? DecodeAndCache(4887, 201845, 7);
	public static string Text4888() => StringCache[4888] ?? DecodeAndCache(4888, 201852, 18);
	public static string Text4889() => StringCache[4889] ?? DecodeAndCache(4889, 201870, 3);
	public static string Text4890() => StringCache[4890] ?? DecodeAndCache(4890, 201873, 5);
	public static string Text4891() => StringCache[4891] ?? DecodeAndCache(4891, 201878, 4);
	public static string Text4892() => StringCache[4892] ?? DecodeAndCache(4892, 201882, 4);
	public static string Text4893() => StringCache[4893] ?? DecodeAndCache(4893, 201886, 36);
	public static string Text4894() => StringCache[4894] ?? DecodeAndCache(4894, 201922, 109);
	public static string Text4895() => StringCache[4895] ?? DecodeAndCache(4895, 202031, 40);
	public static string Text4896() => StringCache[4896] ?? DecodeAndCache(4896, 202071, 3);
	public static string Text4897() => StringCache[4897] ?? DecodeAndCache(4897, 202074, 4);
	public static string Text4898() => StringCache[4898] ?? DecodeAndCache(4898, 202078, 7);
	public static string Text4899() => StringCache[4899] ?? DecodeAndCache(4899, 202085, 5);
	/// <summary>
	/// Entry 4900 starts at 202090. From entry 4800 at 198355, the hundred entries 4800 through
	/// 4899 take 3735 units, which is the most of the three hundred-entry spans here.
	/// </summary>
	public static string Text4900() => StringCache[4900] ?? DecodeAndCache(4900, 202090, 4);
	public static string Text4901() => StringCache[4901] ?? DecodeAndCache(4901, 202094, 4);
	/// <summary>
	/// Four consecutive 9-unit slices, for entries 4902 to 4905, start at 202098, 202107, 202116
	/// and 202125. The next entry starts at 202134, nine past the last of them.
	/// </summary>
	public static string Text4902() => StringCache[4902] ?? DecodeAndCache(4902, 202098, 9);
	public static string Text4903() => StringCache[4903] ?? DecodeAndCache(4903, 202107, 9);
	public static string Text4904() => StringCache[4904] ?? DecodeAndCache(4904, 202116, 9);
	public static string Text4905() => StringCache[4905] ?? DecodeAndCache(4905, 202125, 9);
	public static string Text4906() => StringCache[4906] ?? DecodeAndCache(4906, 202134, 11);
	public static string Text4907() => StringCache[4907] ?? DecodeAndCache(4907, 202145, 7);
	public static string Text4908() => StringCache[4908] ?? DecodeAndCache(4908, 202152, 11);
	public static string Text4909() => StringCache[4909] ?? DecodeAndCache(4909, 202163, 6);
	public static string Text4910() => StringCache[4910] ?? DecodeAndCache(4910, 202169, 11);
	public static string Text4911() => StringCache[4911] ?? DecodeAndCache(4911, 202180, 6);
	public static string Text4912() => StringCache[4912] ?? DecodeAndCache(4912, 202186, 13);
	public static string Text4913() => StringCache[4913] ?? DecodeAndCache(4913, 202199, 13);
	public static string Text4914() => StringCache[4914] ?? DecodeAndCache(4914, 202212, 9);
	public static string Text4915() => StringCache[4915] ?? DecodeAndCache(4915, 202221, 13);
	public static string Text4916() => StringCache[4916] ?? DecodeAndCache(4916, 202234, 8);
	public static string Text4917() => StringCache[4917] ?? DecodeAndCache(4917, 202242, 5);
	public static string Text4918() => StringCache[4918] ?? DecodeAndCache(4918, 202247, 5);
	/// <summary>
	/// Entries 4919 to 4922 are 6 units each, from 202252 in steps of 6. Entry 4923 then begins at
	/// 202276.
	/// </summary>
	public static string Text4919() => StringCache[4919] ?? DecodeAndCache(4919, 202252, 6);
	public static string Text4920() => StringCache[4920] ?? DecodeAndCache(4920, 202258, 6);
	public static string Text4921() => StringCache[4921] ?? DecodeAndCache(4921, 202264, 6);
	public static string Text4922() => StringCache[4922] ?? DecodeAndCache(4922, 202270, 6);
	public static string Text4923() => StringCache[4923] ?? DecodeAndCache(4923, 202276, 8);
	public static string Text4924() => StringCache[4924] ?? DecodeAndCache(4924, 202284, 14);
	public static string Text4925() => StringCache[4925] ?? DecodeAndCache(4925, 202298, 13);
	public static string Text4926() => StringCache[4926] ?? DecodeAndCache(4926, 202311, 44);
	public static string Text4927() => StringCache[4927] ?? DecodeAndCache(4927, 202355, 84);
	public static string Text4928() => StringCache[4928] ?? DecodeAndCache(4928, 202439, 89);
	public static string Text4929() => StringCache[4929] ?? DecodeAndCache(4929, 202528, 5);
	public static string Text4930() => StringCache[4930] ?? DecodeAndCache(4930, 202533, 12);
	public static string Text4931() => StringCache[4931] ?? DecodeAndCache(4931, 202545, 29);
	public static string Text4932() => StringCache[4932] ?? DecodeAndCache(4932, 202574, 92);
	public static string Text4933() => StringCache[4933] ?? DecodeAndCache(4933, 202666, 74);
	public static string Text4934() => StringCache[4934] ?? DecodeAndCache(4934, 202740, 49);
	/// <summary>
	/// 202789 plus 137 is 202926, the start of entry 4936. This is the last slice over 100 units in
	/// the table.
	/// </summary>
	public static string Text4935() => StringCache[4935] ?? DecodeAndCache(4935, 202789, 137);
	public static string Text4936() => StringCache[4936] ?? DecodeAndCache(4936, 202926, 24);
	public static string Text4937() => StringCache[4937] ?? DecodeAndCache(4937, 202950, 32);
	public static string Text4938() => StringCache[4938] ?? DecodeAndCache(4938, 202982, 44);
	public static string Text4939() => StringCache[4939] ?? DecodeAndCache(4939, 203026, 49);
	/// <summary>
	/// Length 87 from 203075 ends at 203162. Entry 4941 then takes the next 45 units, up to 203207.
	/// </summary>
	public static string Text4940() => StringCache[4940] ?? DecodeAndCache(4940, 203075, 87);
	public static string Text4941() => StringCache[4941] ?? DecodeAndCache(4941, 203162, 45);
	public static string Text4942() => StringCache[4942] ?? DecodeAndCache(4942, 203207, 8);
	public static string Text4943() => StringCache[4943] ?? DecodeAndCache(4943, 203215, 12);
	public static string Text4944() => StringCache[4944] ?? DecodeAndCache(4944, 203227, 10);
	public static string Text4945() => StringCache[4945] ?? DecodeAndCache(4945, 203237, 11);
	public static string Text4946() => StringCache[4946] ?? DecodeAndCache(4946, 203248, 4);
	public static string Text4947() => StringCache[4947] ?? DecodeAndCache(4947, 203252, 6);
	public static string Text4948() => StringCache[4948] ?? DecodeAndCache(4948, 203258, 21);
	public static string Text4949() => StringCache[4949] ?? DecodeAndCache(4949, 203279, 8);
	public static string Text4950() => StringCache[4950] ?? DecodeAndCache(4950, 203287, 9);
	public static string Text4951() => StringCache[4951] ?? DecodeAndCache(4951, 203296, 7);
	public static string Text4952() => StringCache[4952] ?? DecodeAndCache(4952, 203303, 11);
	public static string Text4953() => StringCache[4953] ?? DecodeAndCache(4953, 203314, 19);
	public static string Text4954() => StringCache[4954] ?? DecodeAndCache(4954, 203333, 34);
	public static string Text4955() => StringCache[4955] ?? DecodeAndCache(4955, 203367, 5);
	/// <summary>
	/// 203372 plus 47 gives 203419, the start of entry 4957. Its 23 units then lead to 203442 for
	/// entry 4958.
	/// </summary>
	public static string Text4956() => StringCache[4956] ?? DecodeAndCache(4956, 203372, 47);
	public static string Text4957() => StringCache[4957] ?? DecodeAndCache(4957, 203419, 23);
	public static string Text4958() => StringCache[4958] ?? DecodeAndCache(4958, 203442, 17);
	/// <summary>
	/// The final entry ends at 203459 + 42 = 203501, so the whole table spans 203501 − 194151 =
	/// 9350 units over 329 ids. Keeping the end-to-end rule, an entry after this one would start at
	/// 203501.
	/// </summary>
	public static string Text4959() => StringCache[4959] ?? DecodeAndCache(4959, 203459, 42);
}
