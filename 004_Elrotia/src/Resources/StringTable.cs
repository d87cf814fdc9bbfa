/*
 * Hands out strings by slot number. Each static accessor StringAt0 to StringAt373 is tied to the
 * StringCache slot of its own number and fills that slot on first use. An accessor first tests its
 * slot for null. If the slot is empty it calls DecodeAndCache with the slot, an offset and a
 * length; the helper writes the produced string into the slot and returns it. Later calls find the
 * slot filled and return the stored reference without calling the helper. The offset arguments run
 * back to back: each equals the previous accessor's offset plus its length, from 0 up to 14423 +
 * 51 = 14474.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Resources
{
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  internal partial class StringTable
  {
    /// <summary>
    /// Each StringAtN below repeats this pattern with its own numbers. On a miss, slot 0 passes
    /// offset 0 and length 37, and their sum, 37, is the offset StringAt1 passes.
    /// </summary>
    public static string StringAt0()
    {
      // Only null counts as a miss. Any non-null string already in slot 0 is returned as is,
      // however it got there.
      bool flag = StringTable.StringCache[0] == null;
      string result;
      if (flag)
      {
        // DecodeAndCache stores into StringCache[0] itself, so this branch only passes the result
        // back, and the next call takes the else branch.
        result = StringTable.DecodeAndCache(0, 0, 37);
      }
      else
      {
        // Cache hit: returns the same reference stored earlier, without calling DecodeAndCache
        // again.
        result = StringTable.StringCache[0];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 1: offset 37, length 35, summing to 72, StringAt2's offset.
    /// </summary>
    public static string StringAt1()
    {
      bool flag = StringTable.StringCache[1] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(1, 37, 35);
      }
      else
      {
        result = StringTable.StringCache[1];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 2: offset 72, length 41, summing to 113, StringAt3's offset.
    /// </summary>
    public static string StringAt2()
    {
      bool flag = StringTable.StringCache[2] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(2, 72, 41);
      }
      else
      {
        result = StringTable.StringCache[2];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 3: offset 113, length 5, summing to 118, StringAt4's offset.
    /// </summary>
    public static string StringAt3()
    {
      bool flag = StringTable.StringCache[3] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(3, 113, 5);
      }
      else
      {
        result = StringTable.StringCache[3];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 4: offset 118, length 6, summing to 124, StringAt5's offset.
    /// </summary>
    public static string StringAt4()
    {
      bool flag = StringTable.StringCache[4] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(4, 118, 6);
      }
      else
      {
        result = StringTable.StringCache[4];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 5: offset 124, length 26, summing to 150, StringAt6's offset.
    /// </summary>
    public static string StringAt5()
    {
      bool flag = StringTable.StringCache[5] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(5, 124, 26);
      }
      else
      {
        result = StringTable.StringCache[5];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 6: offset 150, length 1, summing to 151, StringAt7's offset.
    /// </summary>
    public static string StringAt6()
    {
      bool flag = StringTable.StringCache[6] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(6, 150, 1);
      }
      else
      {
        result = StringTable.StringCache[6];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 7: offset 151, length 119, summing to 270, StringAt8's offset.
    /// </summary>
    public static string StringAt7()
    {
      bool flag = StringTable.StringCache[7] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(7, 151, 119);
      }
      else
      {
        result = StringTable.StringCache[7];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 8: offset 270, length 84, summing to 354, StringAt9's offset.
    /// </summary>
    public static string StringAt8()
    {
      bool flag = StringTable.StringCache[8] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(8, 270, 84);
      }
      else
      {
        result = StringTable.StringCache[8];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 9: offset 354, length 23, summing to 377, StringAt10's offset.
    /// </summary>
    public static string StringAt9()
    {
      bool flag = StringTable.StringCache[9] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(9, 354, 23);
      }
      else
      {
        result = StringTable.StringCache[9];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 10: offset 377, length 13, summing to 390, StringAt11's offset.
    /// </summary>
    public static string StringAt10()
    {
      bool flag = StringTable.StringCache[10] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(10, 377, 13);
      }
      else
      {
        result = StringTable.StringCache[10];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 11: offset 390, length 40, summing to 430, StringAt12's offset.
    /// </summary>
    public static string StringAt11()
    {
      bool flag = StringTable.StringCache[11] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(11, 390, 40);
      }
      else
      {
        result = StringTable.StringCache[11];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 12: offset 430, length 392, summing to 822, StringAt13's offset.
    /// </summary>
    public static string StringAt12()
    {
      bool flag = StringTable.StringCache[12] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(12, 430, 392);
      }
      else
      {
        result = StringTable.StringCache[12];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 13: offset 822, length 27, summing to 849, StringAt14's offset.
    /// </summary>
    public static string StringAt13()
    {
      bool flag = StringTable.StringCache[13] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(13, 822, 27);
      }
      else
      {
        result = StringTable.StringCache[13];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 14: offset 849, length 25, summing to 874, StringAt15's offset.
    /// </summary>
    public static string StringAt14()
    {
      bool flag = StringTable.StringCache[14] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(14, 849, 25);
      }
      else
      {
        result = StringTable.StringCache[14];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 15: offset 874, length 45, summing to 919, StringAt16's offset.
    /// </summary>
    public static string StringAt15()
    {
      bool flag = StringTable.StringCache[15] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(15, 874, 45);
      }
      else
      {
        result = StringTable.StringCache[15];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 16: offset 919, length 65, summing to 984, StringAt17's offset.
    /// </summary>
    public static string StringAt16()
    {
      bool flag = StringTable.StringCache[16] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(16, 919, 65);
      }
      else
      {
        result = StringTable.StringCache[16];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 17: offset 984, length 38, summing to 1022, StringAt18's offset.
    /// </summary>
    public static string StringAt17()
    {
      bool flag = StringTable.StringCache[17] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(17, 984, 38);
      }
      else
      {
        result = StringTable.StringCache[17];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 18: offset 1022, length 16, summing to 1038, StringAt19's offset.
    /// </summary>
    public static string StringAt18()
    {
      bool flag = StringTable.StringCache[18] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(18, 1022, 16);
      }
      else
      {
        result = StringTable.StringCache[18];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 19: offset 1038, length 22, summing to 1060, StringAt20's offset.
    /// </summary>
    public static string StringAt19()
    {
      bool flag = StringTable.StringCache[19] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(19, 1038, 22);
      }
      else
      {
        result = StringTable.StringCache[19];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 20: offset 1060, length 9, summing to 1069, StringAt21's offset.
    /// </summary>
    public static string StringAt20()
    {
      bool flag = StringTable.StringCache[20] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(20, 1060, 9);
      }
      else
      {
        result = StringTable.StringCache[20];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 21: offset 1069, length 56, summing to 1125, StringAt22's offset.
    /// </summary>
    public static string StringAt21()
    {
      bool flag = StringTable.StringCache[21] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(21, 1069, 56);
      }
      else
      {
        result = StringTable.StringCache[21];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 22: offset 1125, length 13, summing to 1138, StringAt23's offset.
    /// </summary>
    public static string StringAt22()
    {
      bool flag = StringTable.StringCache[22] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(22, 1125, 13);
      }
      else
      {
        result = StringTable.StringCache[22];
      }
      return result;
    }

    /// <summary>
    /// Slot 23 passes offset 1138 with length 0, so the sum stays 1138 and StringAt24 passes the
    /// same offset. DecodeAndCache still returns a non-null string, so this slot is cached like any
    /// other.
    /// </summary>
    public static string StringAt23()
    {
      bool flag = StringTable.StringCache[23] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(23, 1138, 0);
      }
      else
      {
        result = StringTable.StringCache[23];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 24: offset 1138, the same as slot 23, length 11, summing to 1149,
    /// StringAt25's offset.
    /// </summary>
    public static string StringAt24()
    {
      bool flag = StringTable.StringCache[24] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(24, 1138, 11);
      }
      else
      {
        result = StringTable.StringCache[24];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 25: offset 1149, length 13, summing to 1162, StringAt26's offset.
    /// </summary>
    public static string StringAt25()
    {
      bool flag = StringTable.StringCache[25] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(25, 1149, 13);
      }
      else
      {
        result = StringTable.StringCache[25];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 26: offset 1162, length 10, summing to 1172, StringAt27's offset.
    /// </summary>
    public static string StringAt26()
    {
      bool flag = StringTable.StringCache[26] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(26, 1162, 10);
      }
      else
      {
        result = StringTable.StringCache[26];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 27: offset 1172, length 13, summing to 1185, StringAt28's offset.
    /// </summary>
    public static string StringAt27()
    {
      bool flag = StringTable.StringCache[27] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(27, 1172, 13);
      }
      else
      {
        result = StringTable.StringCache[27];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 28: offset 1185, length 22, summing to 1207, StringAt29's offset.
    /// </summary>
    public static string StringAt28()
    {
      bool flag = StringTable.StringCache[28] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(28, 1185, 22);
      }
      else
      {
        result = StringTable.StringCache[28];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 29: offset 1207, length 5, summing to 1212, StringAt30's offset.
    /// </summary>
    public static string StringAt29()
    {
      bool flag = StringTable.StringCache[29] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(29, 1207, 5);
      }
      else
      {
        result = StringTable.StringCache[29];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 30: offset 1212, length 7, summing to 1219, StringAt31's offset.
    /// </summary>
    public static string StringAt30()
    {
      bool flag = StringTable.StringCache[30] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(30, 1212, 7);
      }
      else
      {
        result = StringTable.StringCache[30];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 31: offset 1219, length 5, summing to 1224, StringAt32's offset.
    /// </summary>
    public static string StringAt31()
    {
      bool flag = StringTable.StringCache[31] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(31, 1219, 5);
      }
      else
      {
        result = StringTable.StringCache[31];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 32: offset 1224, length 9, summing to 1233, StringAt33's offset.
    /// </summary>
    public static string StringAt32()
    {
      bool flag = StringTable.StringCache[32] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(32, 1224, 9);
      }
      else
      {
        result = StringTable.StringCache[32];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 33: offset 1233, length 5, summing to 1238, StringAt34's offset.
    /// </summary>
    public static string StringAt33()
    {
      bool flag = StringTable.StringCache[33] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(33, 1233, 5);
      }
      else
      {
        result = StringTable.StringCache[33];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 34: offset 1238, length 5, summing to 1243, StringAt35's offset.
    /// </summary>
    public static string StringAt34()
    {
      bool flag = StringTable.StringCache[34] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(34, 1238, 5);
      }
      else
      {
        result = StringTable.StringCache[34];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 35: offset 1243, length 4, summing to 1247, StringAt36's offset.
    /// </summary>
    public static string StringAt35()
    {
      bool flag = StringTable.StringCache[35] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(35, 1243, 4);
      }
      else
      {
        result = StringTable.StringCache[35];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 36: offset 1247, length 7, summing to 1254, StringAt37's offset.
    /// </summary>
    public static string StringAt36()
    {
      bool flag = StringTable.StringCache[36] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(36, 1247, 7);
      }
      else
      {
        result = StringTable.StringCache[36];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 37: offset 1254, length 4, summing to 1258, StringAt38's offset.
    /// </summary>
    public static string StringAt37()
    {
      bool flag = StringTable.StringCache[37] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(37, 1254, 4);
      }
      else
      {
        result = StringTable.StringCache[37];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 38: offset 1258, length 4, summing to 1262, StringAt39's offset.
    /// </summary>
    public static string StringAt38()
    {
      bool flag = StringTable.StringCache[38] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(38, 1258, 4);
      }
      else
      {
        result = StringTable.StringCache[38];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 39: offset 1262, length 3, summing to 1265, StringAt40's offset.
    /// </summary>
    public static string StringAt39()
    {
      bool flag = StringTable.StringCache[39] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(39, 1262, 3);
      }
      else
      {
        result = StringTable.StringCache[39];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 40: offset 1265, length 4, summing to 1269, StringAt41's offset.
    /// </summary>
    public static string StringAt40()
    {
      bool flag = StringTable.StringCache[40] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(40, 1265, 4);
      }
      else
      {
        result = StringTable.StringCache[40];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 41: offset 1269, length 31, summing to 1300, StringAt42's offset.
    /// </summary>
    public static string StringAt41()
    {
      bool flag = StringTable.StringCache[41] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(41, 1269, 31);
      }
      else
      {
        result = StringTable.StringCache[41];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 42: offset 1300, length 53, summing to 1353, StringAt43's offset.
    /// </summary>
    public static string StringAt42()
    {
      bool flag = StringTable.StringCache[42] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(42, 1300, 53);
      }
      else
      {
        result = StringTable.StringCache[42];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 43: offset 1353, length 5, summing to 1358, StringAt44's offset.
    /// </summary>
    public static string StringAt43()
    {
      bool flag = StringTable.StringCache[43] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(43, 1353, 5);
      }
      else
      {
        result = StringTable.StringCache[43];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 44: offset 1358, length 20, summing to 1378, StringAt45's offset.
    /// </summary>
    public static string StringAt44()
    {
      bool flag = StringTable.StringCache[44] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(44, 1358, 20);
      }
      else
      {
        result = StringTable.StringCache[44];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 45: offset 1378, length 2, summing to 1380, StringAt46's offset.
    /// </summary>
    public static string StringAt45()
    {
      bool flag = StringTable.StringCache[45] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(45, 1378, 2);
      }
      else
      {
        result = StringTable.StringCache[45];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 46: offset 1380, length 1, summing to 1381, StringAt47's offset.
    /// </summary>
    public static string StringAt46()
    {
      bool flag = StringTable.StringCache[46] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(46, 1380, 1);
      }
      else
      {
        result = StringTable.StringCache[46];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 47: offset 1381, length 8, summing to 1389, StringAt48's offset.
    /// </summary>
    public static string StringAt47()
    {
      bool flag = StringTable.StringCache[47] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(47, 1381, 8);
      }
      else
      {
        result = StringTable.StringCache[47];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 48: offset 1389, length 10, summing to 1399, StringAt49's offset.
    /// </summary>
    public static string StringAt48()
    {
      bool flag = StringTable.StringCache[48] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(48, 1389, 10);
      }
      else
      {
        result = StringTable.StringCache[48];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 49: offset 1399, length 7, summing to 1406, StringAt50's offset.
    /// </summary>
    public static string StringAt49()
    {
      bool flag = StringTable.StringCache[49] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(49, 1399, 7);
      }
      else
      {
        result = StringTable.StringCache[49];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 50: offset 1406, length 16, summing to 1422, StringAt51's offset.
    /// </summary>
    public static string StringAt50()
    {
      bool flag = StringTable.StringCache[50] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(50, 1406, 16);
      }
      else
      {
        result = StringTable.StringCache[50];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 51: offset 1422, length 38, summing to 1460, StringAt52's offset.
    /// </summary>
    public static string StringAt51()
    {
      bool flag = StringTable.StringCache[51] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(51, 1422, 38);
      }
      else
      {
        result = StringTable.StringCache[51];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 52: offset 1460, length 32, summing to 1492, StringAt53's offset.
    /// </summary>
    public static string StringAt52()
    {
      bool flag = StringTable.StringCache[52] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(52, 1460, 32);
      }
      else
      {
        result = StringTable.StringCache[52];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 53: offset 1492, length 36, summing to 1528, StringAt54's offset.
    /// </summary>
    public static string StringAt53()
    {
      bool flag = StringTable.StringCache[53] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(53, 1492, 36);
      }
      else
      {
        result = StringTable.StringCache[53];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 54: offset 1528, length 20, summing to 1548, StringAt55's offset.
    /// </summary>
    public static string StringAt54()
    {
      bool flag = StringTable.StringCache[54] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(54, 1528, 20);
      }
      else
      {
        result = StringTable.StringCache[54];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 55: offset 1548, length 31, summing to 1579, StringAt56's offset.
    /// </summary>
    public static string StringAt55()
    {
      bool flag = StringTable.StringCache[55] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(55, 1548, 31);
      }
      else
      {
        result = StringTable.StringCache[55];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 56: offset 1579, length 1, summing to 1580, StringAt57's offset.
    /// </summary>
    public static string StringAt56()
    {
      bool flag = StringTable.StringCache[56] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(56, 1579, 1);
      }
      else
      {
        result = StringTable.StringCache[56];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 57: offset 1580, length 29, summing to 1609, StringAt58's offset.
    /// </summary>
    public static string StringAt57()
    {
      bool flag = StringTable.StringCache[57] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(57, 1580, 29);
      }
      else
      {
        result = StringTable.StringCache[57];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 58: offset 1609, length 6, summing to 1615, StringAt59's offset.
    /// </summary>
    public static string StringAt58()
    {
      bool flag = StringTable.StringCache[58] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(58, 1609, 6);
      }
      else
      {
        result = StringTable.StringCache[58];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 59: offset 1615, length 1, summing to 1616, StringAt60's offset.
    /// </summary>
    public static string StringAt59()
    {
      bool flag = StringTable.StringCache[59] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(59, 1615, 1);
      }
      else
      {
        result = StringTable.StringCache[59];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 60: offset 1616, length 5, summing to 1621, StringAt61's offset.
    /// </summary>
    public static string StringAt60()
    {
      bool flag = StringTable.StringCache[60] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(60, 1616, 5);
      }
      else
      {
        result = StringTable.StringCache[60];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 61: offset 1621, length 5, summing to 1626, StringAt62's offset.
    /// </summary>
    public static string StringAt61()
    {
      bool flag = StringTable.StringCache[61] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(61, 1621, 5);
      }
      else
      {
        result = StringTable.StringCache[61];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 62: offset 1626, length 5, summing to 1631, StringAt63's offset.
    /// </summary>
    public static string StringAt62()
    {
      bool flag = StringTable.StringCache[62] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(62, 1626, 5);
      }
      else
      {
        result = StringTable.StringCache[62];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 63: offset 1631, length 28, summing to 1659, StringAt64's offset.
    /// </summary>
    public static string StringAt63()
    {
      bool flag = StringTable.StringCache[63] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(63, 1631, 28);
      }
      else
      {
        result = StringTable.StringCache[63];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 64: offset 1659, length 30, summing to 1689, StringAt65's offset.
    /// </summary>
    public static string StringAt64()
    {
      bool flag = StringTable.StringCache[64] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(64, 1659, 30);
      }
      else
      {
        result = StringTable.StringCache[64];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 65: offset 1689, length 10, summing to 1699, StringAt66's offset.
    /// </summary>
    public static string StringAt65()
    {
      bool flag = StringTable.StringCache[65] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(65, 1689, 10);
      }
      else
      {
        result = StringTable.StringCache[65];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 66: offset 1699, length 11, summing to 1710, StringAt67's offset.
    /// </summary>
    public static string StringAt66()
    {
      bool flag = StringTable.StringCache[66] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(66, 1699, 11);
      }
      else
      {
        result = StringTable.StringCache[66];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 67: offset 1710, length 13, summing to 1723, StringAt68's offset.
    /// </summary>
    public static string StringAt67()
    {
      bool flag = StringTable.StringCache[67] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(67, 1710, 13);
      }
      else
      {
        result = StringTable.StringCache[67];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 68: offset 1723, length 43, summing to 1766, StringAt69's offset.
    /// </summary>
    public static string StringAt68()
    {
      bool flag = StringTable.StringCache[68] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(68, 1723, 43);
      }
      else
      {
        result = StringTable.StringCache[68];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 69: offset 1766, length 14, summing to 1780, StringAt70's offset.
    /// </summary>
    public static string StringAt69()
    {
      bool flag = StringTable.StringCache[69] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(69, 1766, 14);
      }
      else
      {
        result = StringTable.StringCache[69];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 70: offset 1780, length 47, summing to 1827, StringAt71's offset.
    /// </summary>
    public static string StringAt70()
    {
      bool flag = StringTable.StringCache[70] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(70, 1780, 47);
      }
      else
      {
        result = StringTable.StringCache[70];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 71: offset 1827, length 24, summing to 1851, StringAt72's offset.
    /// </summary>
    public static string StringAt71()
    {
      bool flag = StringTable.StringCache[71] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(71, 1827, 24);
      }
      else
      {
        result = StringTable.StringCache[71];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 72: offset 1851, length 47, summing to 1898, StringAt73's offset.
    /// </summary>
    public static string StringAt72()
    {
      bool flag = StringTable.StringCache[72] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(72, 1851, 47);
      }
      else
      {
        result = StringTable.StringCache[72];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 73: offset 1898, length 16, summing to 1914, StringAt74's offset.
    /// </summary>
    public static string StringAt73()
    {
      bool flag = StringTable.StringCache[73] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(73, 1898, 16);
      }
      else
      {
        result = StringTable.StringCache[73];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 74: offset 1914, length 43, summing to 1957, StringAt75's offset.
    /// </summary>
    public static string StringAt74()
    {
      bool flag = StringTable.StringCache[74] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(74, 1914, 43);
      }
      else
      {
        result = StringTable.StringCache[74];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 75: offset 1957, length 21, summing to 1978, StringAt76's offset.
    /// </summary>
    public static string StringAt75()
    {
      bool flag = StringTable.StringCache[75] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(75, 1957, 21);
      }
      else
      {
        result = StringTable.StringCache[75];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 76: offset 1978, length 22, summing to 2000, StringAt77's offset.
    /// </summary>
    public static string StringAt76()
    {
      bool flag = StringTable.StringCache[76] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(76, 1978, 22);
      }
      else
      {
        result = StringTable.StringCache[76];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 77: offset 2000, length 16, summing to 2016, StringAt78's offset.
    /// </summary>
    public static string StringAt77()
    {
      bool flag = StringTable.StringCache[77] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(77, 2000, 16);
      }
      else
      {
        result = StringTable.StringCache[77];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 78: offset 2016, length 36, summing to 2052, StringAt79's offset.
    /// </summary>
    public static string StringAt78()
    {
      bool flag = StringTable.StringCache[78] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(78, 2016, 36);
      }
      else
      {
        result = StringTable.StringCache[78];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 79: offset 2052, length 38, summing to 2090, StringAt80's offset.
    /// </summary>
    public static string StringAt79()
    {
      bool flag = StringTable.StringCache[79] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(79, 2052, 38);
      }
      else
      {
        result = StringTable.StringCache[79];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 80: offset 2090, length 62, summing to 2152, StringAt81's offset.
    /// </summary>
    public static string StringAt80()
    {
      bool flag = StringTable.StringCache[80] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(80, 2090, 62);
      }
      else
      {
        result = StringTable.StringCache[80];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 81: offset 2152, length 23, summing to 2175, StringAt82's offset.
    /// </summary>
    public static string StringAt81()
    {
      bool flag = StringTable.StringCache[81] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(81, 2152, 23);
      }
      else
      {
        result = StringTable.StringCache[81];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 82: offset 2175, length 28, summing to 2203, StringAt83's offset.
    /// </summary>
    public static string StringAt82()
    {
      bool flag = StringTable.StringCache[82] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(82, 2175, 28);
      }
      else
      {
        result = StringTable.StringCache[82];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 83: offset 2203, length 36, summing to 2239, StringAt84's offset.
    /// </summary>
    public static string StringAt83()
    {
      bool flag = StringTable.StringCache[83] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(83, 2203, 36);
      }
      else
      {
        result = StringTable.StringCache[83];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 84: offset 2239, length 25, summing to 2264, StringAt85's offset.
    /// </summary>
    public static string StringAt84()
    {
      bool flag = StringTable.StringCache[84] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(84, 2239, 25);
      }
      else
      {
        result = StringTable.StringCache[84];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 85: offset 2264, length 12, summing to 2276, StringAt86's offset.
    /// </summary>
    public static string StringAt85()
    {
      bool flag = StringTable.StringCache[85] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(85, 2264, 12);
      }
      else
      {
        result = StringTable.StringCache[85];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 86: offset 2276, length 5, summing to 2281, StringAt87's offset.
    /// </summary>
    public static string StringAt86()
    {
      bool flag = StringTable.StringCache[86] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(86, 2276, 5);
      }
      else
      {
        result = StringTable.StringCache[86];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 87: offset 2281, length 6, summing to 2287, StringAt88's offset.
    /// </summary>
    public static string StringAt87()
    {
      bool flag = StringTable.StringCache[87] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(87, 2281, 6);
      }
      else
      {
        result = StringTable.StringCache[87];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 88: offset 2287, length 27, summing to 2314, StringAt89's offset.
    /// </summary>
    public static string StringAt88()
    {
      bool flag = StringTable.StringCache[88] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(88, 2287, 27);
      }
      else
      {
        result = StringTable.StringCache[88];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 89: offset 2314, length 15, summing to 2329, StringAt90's offset.
    /// </summary>
    public static string StringAt89()
    {
      bool flag = StringTable.StringCache[89] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(89, 2314, 15);
      }
      else
      {
        result = StringTable.StringCache[89];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 90: offset 2329, length 45, summing to 2374, StringAt91's offset.
    /// </summary>
    public static string StringAt90()
    {
      bool flag = StringTable.StringCache[90] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(90, 2329, 45);
      }
      else
      {
        result = StringTable.StringCache[90];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 91: offset 2374, length 45, summing to 2419, StringAt92's offset.
    /// </summary>
    public static string StringAt91()
    {
      bool flag = StringTable.StringCache[91] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(91, 2374, 45);
      }
      else
      {
        result = StringTable.StringCache[91];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 92: offset 2419, length 32, summing to 2451, StringAt93's offset.
    /// </summary>
    public static string StringAt92()
    {
      bool flag = StringTable.StringCache[92] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(92, 2419, 32);
      }
      else
      {
        result = StringTable.StringCache[92];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 93: offset 2451, length 11, summing to 2462, StringAt94's offset.
    /// </summary>
    public static string StringAt93()
    {
      bool flag = StringTable.StringCache[93] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(93, 2451, 11);
      }
      else
      {
        result = StringTable.StringCache[93];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 94: offset 2462, length 39, summing to 2501, StringAt95's offset.
    /// </summary>
    public static string StringAt94()
    {
      bool flag = StringTable.StringCache[94] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(94, 2462, 39);
      }
      else
      {
        result = StringTable.StringCache[94];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 95: offset 2501, length 12, summing to 2513, StringAt96's offset.
    /// </summary>
    public static string StringAt95()
    {
      bool flag = StringTable.StringCache[95] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(95, 2501, 12);
      }
      else
      {
        result = StringTable.StringCache[95];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 96: offset 2513, length 452, summing to 2965, StringAt97's offset.
    /// </summary>
    public static string StringAt96()
    {
      bool flag = StringTable.StringCache[96] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(96, 2513, 452);
      }
      else
      {
        result = StringTable.StringCache[96];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 97: offset 2965, length 14, summing to 2979, StringAt98's offset.
    /// </summary>
    public static string StringAt97()
    {
      bool flag = StringTable.StringCache[97] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(97, 2965, 14);
      }
      else
      {
        result = StringTable.StringCache[97];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 98: offset 2979, length 2, summing to 2981, StringAt99's offset.
    /// </summary>
    public static string StringAt98()
    {
      bool flag = StringTable.StringCache[98] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(98, 2979, 2);
      }
      else
      {
        result = StringTable.StringCache[98];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 99: offset 2981, length 3, summing to 2984, StringAt100's offset.
    /// </summary>
    public static string StringAt99()
    {
      bool flag = StringTable.StringCache[99] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(99, 2981, 3);
      }
      else
      {
        result = StringTable.StringCache[99];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 100: offset 2984, length 2, summing to 2986, StringAt101's offset.
    /// </summary>
    public static string StringAt100()
    {
      bool flag = StringTable.StringCache[100] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(100, 2984, 2);
      }
      else
      {
        result = StringTable.StringCache[100];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 101: offset 2986, length 2, summing to 2988, StringAt102's offset.
    /// </summary>
    public static string StringAt101()
    {
      bool flag = StringTable.StringCache[101] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(101, 2986, 2);
      }
      else
      {
        result = StringTable.StringCache[101];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 102: offset 2988, length 6, summing to 2994, StringAt103's offset.
    /// </summary>
    public static string StringAt102()
    {
      bool flag = StringTable.StringCache[102] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(102, 2988, 6);
      }
      else
      {
        result = StringTable.StringCache[102];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 103: offset 2994, length 4, summing to 2998, StringAt104's offset.
    /// </summary>
    public static string StringAt103()
    {
      bool flag = StringTable.StringCache[103] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(103, 2994, 4);
      }
      else
      {
        result = StringTable.StringCache[103];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 104: offset 2998, length 4, summing to 3002, StringAt105's offset.
    /// </summary>
    public static string StringAt104()
    {
      bool flag = StringTable.StringCache[104] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(104, 2998, 4);
      }
      else
      {
        result = StringTable.StringCache[104];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 105: offset 3002, length 4, summing to 3006, StringAt106's offset.
    /// </summary>
    public static string StringAt105()
    {
      bool flag = StringTable.StringCache[105] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(105, 3002, 4);
      }
      else
      {
        result = StringTable.StringCache[105];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 106: offset 3006, length 44, summing to 3050, StringAt107's offset.
    /// </summary>
    public static string StringAt106()
    {
      bool flag = StringTable.StringCache[106] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(106, 3006, 44);
      }
      else
      {
        result = StringTable.StringCache[106];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 107: offset 3050, length 22, summing to 3072, StringAt108's offset.
    /// </summary>
    public static string StringAt107()
    {
      bool flag = StringTable.StringCache[107] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(107, 3050, 22);
      }
      else
      {
        result = StringTable.StringCache[107];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 108: offset 3072, length 243, summing to 3315, StringAt109's offset.
    /// </summary>
    public static string StringAt108()
    {
      bool flag = StringTable.StringCache[108] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(108, 3072, 243);
      }
      else
      {
        result = StringTable.StringCache[108];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 109: offset 3315, length 12, summing to 3327, StringAt110's offset.
    /// </summary>
    public static string StringAt109()
    {
      bool flag = StringTable.StringCache[109] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(109, 3315, 12);
      }
      else
      {
        result = StringTable.StringCache[109];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 110: offset 3327, length 6, summing to 3333, StringAt111's offset.
    /// </summary>
    public static string StringAt110()
    {
      bool flag = StringTable.StringCache[110] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(110, 3327, 6);
      }
      else
      {
        result = StringTable.StringCache[110];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 111: offset 3333, length 23, summing to 3356, StringAt112's offset.
    /// </summary>
    public static string StringAt111()
    {
      bool flag = StringTable.StringCache[111] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(111, 3333, 23);
      }
      else
      {
        result = StringTable.StringCache[111];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 112: offset 3356, length 136, summing to 3492, StringAt113's offset.
    /// </summary>
    public static string StringAt112()
    {
      bool flag = StringTable.StringCache[112] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(112, 3356, 136);
      }
      else
      {
        result = StringTable.StringCache[112];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 113: offset 3492, length 15, summing to 3507, StringAt114's offset.
    /// </summary>
    public static string StringAt113()
    {
      bool flag = StringTable.StringCache[113] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(113, 3492, 15);
      }
      else
      {
        result = StringTable.StringCache[113];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 114: offset 3507, length 99, summing to 3606, StringAt115's offset.
    /// </summary>
    public static string StringAt114()
    {
      bool flag = StringTable.StringCache[114] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(114, 3507, 99);
      }
      else
      {
        result = StringTable.StringCache[114];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 115: offset 3606, length 12, summing to 3618. That is the offset
    /// StringAt116 passes, which is declared after DecodeAndCache and the two fields.
    /// </summary>
    public static string StringAt115()
    {
      bool flag = StringTable.StringCache[115] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(115, 3606, 12);
      }
      else
      {
        result = StringTable.StringCache[115];
      }
      return result;
    }

    /// <summary>
    /// Produces the string by appending the decimal form of index to the prefix, so index 12 yields
    /// s_12. It stores that string in StringCache[index] and returns the same reference. Because
    /// the result is never null, one call is enough to make the slot count as filled for later
    /// accessor calls.
    /// </summary>
    private static string DecodeAndCache(int index, int offset, int length)
    {
      string text = "s_" + index; // stand-in: the encoded data is not in the source; the token stands for the text
      // Storing before returning is what makes the caller's null check fail on the next call. An
      // index outside 0 to 6368 throws IndexOutOfRangeException here.
      StringTable.StringCache[index] = text;
      return text;
    }

    /// <summary>
    /// Has no initializer, so it holds null until some code assigns it. Being internal static, it
    /// can be set from anywhere in the assembly.
    /// </summary>
    internal static byte[] EncodedBytes;

    /// <summary>
    /// Static array of 6369 slots, all null when the type is initialized. Accessor N reads slot N
    /// and DecodeAndCache writes it, so slot numbers and array indexes coincide. Since the field is
    /// internal, assembly code can reset a slot to null, which makes the next accessor call rebuild
    /// it. It can also place a non-null string there, which the accessor then returns unchanged.
    /// </summary>
    internal static string[] StringCache = new string[6369];

    /// <summary>
    /// Miss path for slot 116: offset 3618, length 182, summing to 3800, StringAt117's offset.
    /// </summary>
    public static string StringAt116()
    {
      bool flag = StringTable.StringCache[116] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(116, 3618, 182);
      }
      else
      {
        result = StringTable.StringCache[116];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 117: offset 3800, length 33, summing to 3833, StringAt118's offset.
    /// </summary>
    public static string StringAt117()
    {
      bool flag = StringTable.StringCache[117] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(117, 3800, 33);
      }
      else
      {
        result = StringTable.StringCache[117];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 118: offset 3833, length 82, summing to 3915, StringAt119's offset.
    /// </summary>
    public static string StringAt118()
    {
      bool flag = StringTable.StringCache[118] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(118, 3833, 82);
      }
      else
      {
        result = StringTable.StringCache[118];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 119: offset 3915, length 20, summing to 3935, StringAt120's offset.
    /// </summary>
    public static string StringAt119()
    {
      bool flag = StringTable.StringCache[119] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(119, 3915, 20);
      }
      else
      {
        result = StringTable.StringCache[119];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 120: offset 3935, length 66, summing to 4001, StringAt121's offset.
    /// </summary>
    public static string StringAt120()
    {
      bool flag = StringTable.StringCache[120] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(120, 3935, 66);
      }
      else
      {
        result = StringTable.StringCache[120];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 121: offset 4001, length 20, summing to 4021, StringAt122's offset.
    /// </summary>
    public static string StringAt121()
    {
      bool flag = StringTable.StringCache[121] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(121, 4001, 20);
      }
      else
      {
        result = StringTable.StringCache[121];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 122: offset 4021, length 60, summing to 4081, StringAt123's offset.
    /// </summary>
    public static string StringAt122()
    {
      bool flag = StringTable.StringCache[122] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(122, 4021, 60);
      }
      else
      {
        result = StringTable.StringCache[122];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 123: offset 4081, length 88, summing to 4169, StringAt124's offset.
    /// </summary>
    public static string StringAt123()
    {
      bool flag = StringTable.StringCache[123] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(123, 4081, 88);
      }
      else
      {
        result = StringTable.StringCache[123];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 124: offset 4169, length 10, summing to 4179, StringAt125's offset.
    /// </summary>
    public static string StringAt124()
    {
      bool flag = StringTable.StringCache[124] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(124, 4169, 10);
      }
      else
      {
        result = StringTable.StringCache[124];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 125: offset 4179, length 94, summing to 4273, StringAt126's offset.
    /// </summary>
    public static string StringAt125()
    {
      bool flag = StringTable.StringCache[125] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(125, 4179, 94);
      }
      else
      {
        result = StringTable.StringCache[125];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 126: offset 4273, length 28, summing to 4301, StringAt127's offset.
    /// </summary>
    public static string StringAt126()
    {
      bool flag = StringTable.StringCache[126] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(126, 4273, 28);
      }
      else
      {
        result = StringTable.StringCache[126];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 127: offset 4301, length 26, summing to 4327, StringAt128's offset.
    /// </summary>
    public static string StringAt127()
    {
      bool flag = StringTable.StringCache[127] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(127, 4301, 26);
      }
      else
      {
        result = StringTable.StringCache[127];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 128: offset 4327, length 82, summing to 4409, StringAt129's offset.
    /// </summary>
    public static string StringAt128()
    {
      bool flag = StringTable.StringCache[128] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(128, 4327, 82);
      }
      else
      {
        result = StringTable.StringCache[128];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 129: offset 4409, length 39, summing to 4448, StringAt130's offset.
    /// </summary>
    public static string StringAt129()
    {
      bool flag = StringTable.StringCache[129] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(129, 4409, 39);
      }
      else
      {
        result = StringTable.StringCache[129];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 130: offset 4448, length 65, summing to 4513, StringAt131's offset.
    /// </summary>
    public static string StringAt130()
    {
      bool flag = StringTable.StringCache[130] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(130, 4448, 65);
      }
      else
      {
        result = StringTable.StringCache[130];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 131: offset 4513, length 32, summing to 4545, StringAt132's offset.
    /// </summary>
    public static string StringAt131()
    {
      bool flag = StringTable.StringCache[131] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(131, 4513, 32);
      }
      else
      {
        result = StringTable.StringCache[131];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 132: offset 4545, length 84, summing to 4629, StringAt133's offset.
    /// </summary>
    public static string StringAt132()
    {
      bool flag = StringTable.StringCache[132] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(132, 4545, 84);
      }
      else
      {
        result = StringTable.StringCache[132];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 133: offset 4629, length 51, summing to 4680, StringAt134's offset.
    /// </summary>
    public static string StringAt133()
    {
      bool flag = StringTable.StringCache[133] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(133, 4629, 51);
      }
      else
      {
        result = StringTable.StringCache[133];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 134: offset 4680, length 144, summing to 4824, StringAt135's offset.
    /// </summary>
    public static string StringAt134()
    {
      bool flag = StringTable.StringCache[134] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(134, 4680, 144);
      }
      else
      {
        result = StringTable.StringCache[134];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 135: offset 4824, length 21, summing to 4845, StringAt136's offset.
    /// </summary>
    public static string StringAt135()
    {
      bool flag = StringTable.StringCache[135] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(135, 4824, 21);
      }
      else
      {
        result = StringTable.StringCache[135];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 136: offset 4845, length 68, summing to 4913, StringAt137's offset.
    /// </summary>
    public static string StringAt136()
    {
      bool flag = StringTable.StringCache[136] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(136, 4845, 68);
      }
      else
      {
        result = StringTable.StringCache[136];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 137: offset 4913, length 107, summing to 5020, StringAt138's offset.
    /// </summary>
    public static string StringAt137()
    {
      bool flag = StringTable.StringCache[137] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(137, 4913, 107);
      }
      else
      {
        result = StringTable.StringCache[137];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 138: offset 5020, length 65, summing to 5085, StringAt139's offset.
    /// </summary>
    public static string StringAt138()
    {
      bool flag = StringTable.StringCache[138] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(138, 5020, 65);
      }
      else
      {
        result = StringTable.StringCache[138];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 139: offset 5085, length 98, summing to 5183, StringAt140's offset.
    /// </summary>
    public static string StringAt139()
    {
      bool flag = StringTable.StringCache[139] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(139, 5085, 98);
      }
      else
      {
        result = StringTable.StringCache[139];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 140: offset 5183, length 77, summing to 5260, StringAt141's offset.
    /// </summary>
    public static string StringAt140()
    {
      bool flag = StringTable.StringCache[140] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(140, 5183, 77);
      }
      else
      {
        result = StringTable.StringCache[140];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 141: offset 5260, length 82, summing to 5342, StringAt142's offset.
    /// </summary>
    public static string StringAt141()
    {
      bool flag = StringTable.StringCache[141] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(141, 5260, 82);
      }
      else
      {
        result = StringTable.StringCache[141];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 142: offset 5342, length 1, summing to 5343, StringAt143's offset.
    /// </summary>
    public static string StringAt142()
    {
      bool flag = StringTable.StringCache[142] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(142, 5342, 1);
      }
      else
      {
        result = StringTable.StringCache[142];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 143: offset 5343, length 1, summing to 5344, StringAt144's offset.
    /// </summary>
    public static string StringAt143()
    {
      bool flag = StringTable.StringCache[143] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(143, 5343, 1);
      }
      else
      {
        result = StringTable.StringCache[143];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 144: offset 5344, length 4, summing to 5348, StringAt145's offset.
    /// </summary>
    public static string StringAt144()
    {
      bool flag = StringTable.StringCache[144] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(144, 5344, 4);
      }
      else
      {
        result = StringTable.StringCache[144];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 145: offset 5348, length 4, summing to 5352, StringAt146's offset.
    /// </summary>
    public static string StringAt145()
    {
      bool flag = StringTable.StringCache[145] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(145, 5348, 4);
      }
      else
      {
        result = StringTable.StringCache[145];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 146: offset 5352, length 86, summing to 5438, StringAt147's offset.
    /// </summary>
    public static string StringAt146()
    {
      bool flag = StringTable.StringCache[146] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(146, 5352, 86);
      }
      else
      {
        result = StringTable.StringCache[146];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 147: offset 5438, length 18, summing to 5456, StringAt148's offset.
    /// </summary>
    public static string StringAt147()
    {
      bool flag = StringTable.StringCache[147] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(147, 5438, 18);
      }
      else
      {
        result = StringTable.StringCache[147];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 148: offset 5456, length 95, summing to 5551, StringAt149's offset.
    /// </summary>
    public static string StringAt148()
    {
      bool flag = StringTable.StringCache[148] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(148, 5456, 95);
      }
      else
      {
        result = StringTable.StringCache[148];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 149: offset 5551, length 62, summing to 5613, StringAt150's offset.
    /// </summary>
    public static string StringAt149()
    {
      bool flag = StringTable.StringCache[149] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(149, 5551, 62);
      }
      else
      {
        result = StringTable.StringCache[149];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 150: offset 5613, length 29, summing to 5642, StringAt151's offset.
    /// </summary>
    public static string StringAt150()
    {
      bool flag = StringTable.StringCache[150] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(150, 5613, 29);
      }
      else
      {
        result = StringTable.StringCache[150];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 151: offset 5642, length 46, summing to 5688, StringAt152's offset.
    /// </summary>
    public static string StringAt151()
    {
      bool flag = StringTable.StringCache[151] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(151, 5642, 46);
      }
      else
      {
        result = StringTable.StringCache[151];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 152: offset 5688, length 1, summing to 5689, StringAt153's offset.
    /// </summary>
    public static string StringAt152()
    {
      bool flag = StringTable.StringCache[152] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(152, 5688, 1);
      }
      else
      {
        result = StringTable.StringCache[152];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 153: offset 5689, length 8, summing to 5697, StringAt154's offset.
    /// </summary>
    public static string StringAt153()
    {
      bool flag = StringTable.StringCache[153] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(153, 5689, 8);
      }
      else
      {
        result = StringTable.StringCache[153];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 154: offset 5697, length 24, summing to 5721, StringAt155's offset.
    /// </summary>
    public static string StringAt154()
    {
      bool flag = StringTable.StringCache[154] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(154, 5697, 24);
      }
      else
      {
        result = StringTable.StringCache[154];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 155: offset 5721, length 2, summing to 5723, StringAt156's offset.
    /// </summary>
    public static string StringAt155()
    {
      bool flag = StringTable.StringCache[155] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(155, 5721, 2);
      }
      else
      {
        result = StringTable.StringCache[155];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 156: offset 5723, length 1, summing to 5724, StringAt157's offset.
    /// </summary>
    public static string StringAt156()
    {
      bool flag = StringTable.StringCache[156] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(156, 5723, 1);
      }
      else
      {
        result = StringTable.StringCache[156];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 157: offset 5724, length 10, summing to 5734, StringAt158's offset.
    /// </summary>
    public static string StringAt157()
    {
      bool flag = StringTable.StringCache[157] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(157, 5724, 10);
      }
      else
      {
        result = StringTable.StringCache[157];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 158: offset 5734, length 49, summing to 5783, StringAt159's offset.
    /// </summary>
    public static string StringAt158()
    {
      bool flag = StringTable.StringCache[158] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(158, 5734, 49);
      }
      else
      {
        result = StringTable.StringCache[158];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 159: offset 5783, length 14, summing to 5797, StringAt160's offset.
    /// </summary>
    public static string StringAt159()
    {
      bool flag = StringTable.StringCache[159] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(159, 5783, 14);
      }
      else
      {
        result = StringTable.StringCache[159];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 160: offset 5797, length 37, summing to 5834, StringAt161's offset.
    /// </summary>
    public static string StringAt160()
    {
      bool flag = StringTable.StringCache[160] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(160, 5797, 37);
      }
      else
      {
        result = StringTable.StringCache[160];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 161: offset 5834, length 50, summing to 5884, StringAt162's offset.
    /// </summary>
    public static string StringAt161()
    {
      bool flag = StringTable.StringCache[161] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(161, 5834, 50);
      }
      else
      {
        result = StringTable.StringCache[161];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 162: offset 5884, length 26, summing to 5910, StringAt163's offset.
    /// </summary>
    public static string StringAt162()
    {
      bool flag = StringTable.StringCache[162] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(162, 5884, 26);
      }
      else
      {
        result = StringTable.StringCache[162];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 163: offset 5910, length 2, summing to 5912, StringAt164's offset.
    /// </summary>
    public static string StringAt163()
    {
      bool flag = StringTable.StringCache[163] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(163, 5910, 2);
      }
      else
      {
        result = StringTable.StringCache[163];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 164: offset 5912, length 11, summing to 5923, StringAt165's offset.
    /// </summary>
    public static string StringAt164()
    {
      bool flag = StringTable.StringCache[164] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(164, 5912, 11);
      }
      else
      {
        result = StringTable.StringCache[164];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 165: offset 5923, length 10, summing to 5933, StringAt166's offset.
    /// </summary>
    public static string StringAt165()
    {
      bool flag = StringTable.StringCache[165] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(165, 5923, 10);
      }
      else
      {
        result = StringTable.StringCache[165];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 166: offset 5933, length 4, summing to 5937, StringAt167's offset.
    /// </summary>
    public static string StringAt166()
    {
      bool flag = StringTable.StringCache[166] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(166, 5933, 4);
      }
      else
      {
        result = StringTable.StringCache[166];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 167: offset 5937, length 5, summing to 5942, StringAt168's offset.
    /// </summary>
    public static string StringAt167()
    {
      bool flag = StringTable.StringCache[167] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(167, 5937, 5);
      }
      else
      {
        result = StringTable.StringCache[167];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 168: offset 5942, length 3, summing to 5945, StringAt169's offset.
    /// </summary>
    public static string StringAt168()
    {
      bool flag = StringTable.StringCache[168] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(168, 5942, 3);
      }
      else
      {
        result = StringTable.StringCache[168];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 169: offset 5945, length 5, summing to 5950, StringAt170's offset.
    /// </summary>
    public static string StringAt169()
    {
      bool flag = StringTable.StringCache[169] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(169, 5945, 5);
      }
      else
      {
        result = StringTable.StringCache[169];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 170: offset 5950, length 6, summing to 5956, StringAt171's offset.
    /// </summary>
    public static string StringAt170()
    {
      bool flag = StringTable.StringCache[170] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(170, 5950, 6);
      }
      else
      {
        result = StringTable.StringCache[170];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 171: offset 5956, length 9, summing to 5965, StringAt172's offset.
    /// </summary>
    public static string StringAt171()
    {
      bool flag = StringTable.StringCache[171] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(171, 5956, 9);
      }
      else
      {
        result = StringTable.StringCache[171];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 172: offset 5965, length 15, summing to 5980, StringAt173's offset.
    /// </summary>
    public static string StringAt172()
    {
      bool flag = StringTable.StringCache[172] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(172, 5965, 15);
      }
      else
      {
        result = StringTable.StringCache[172];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 173: offset 5980, length 7, summing to 5987, StringAt174's offset.
    /// </summary>
    public static string StringAt173()
    {
      bool flag = StringTable.StringCache[173] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(173, 5980, 7);
      }
      else
      {
        result = StringTable.StringCache[173];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 174: offset 5987, length 12, summing to 5999, StringAt175's offset.
    /// </summary>
    public static string StringAt174()
    {
      bool flag = StringTable.StringCache[174] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(174, 5987, 12);
      }
      else
      {
        result = StringTable.StringCache[174];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 175: offset 5999, length 10, summing to 6009, StringAt176's offset.
    /// </summary>
    public static string StringAt175()
    {
      bool flag = StringTable.StringCache[175] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(175, 5999, 10);
      }
      else
      {
        result = StringTable.StringCache[175];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 176: offset 6009, length 11, summing to 6020, StringAt177's offset.
    /// </summary>
    public static string StringAt176()
    {
      bool flag = StringTable.StringCache[176] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(176, 6009, 11);
      }
      else
      {
        result = StringTable.StringCache[176];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 177: offset 6020, length 10, summing to 6030, StringAt178's offset.
    /// </summary>
    public static string StringAt177()
    {
      bool flag = StringTable.StringCache[177] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(177, 6020, 10);
      }
      else
      {
        result = StringTable.StringCache[177];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 178: offset 6030, length 14, summing to 6044, StringAt179's offset.
    /// </summary>
    public static string StringAt178()
    {
      bool flag = StringTable.StringCache[178] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(178, 6030, 14);
      }
      else
      {
        result = StringTable.StringCache[178];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 179: offset 6044, length 72, summing to 6116, StringAt180's offset.
    /// </summary>
    public static string StringAt179()
    {
      bool flag = StringTable.StringCache[179] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(179, 6044, 72);
      }
      else
      {
        result = StringTable.StringCache[179];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 180: offset 6116, length 19, summing to 6135, StringAt181's offset.
    /// </summary>
    public static string StringAt180()
    {
      bool flag = StringTable.StringCache[180] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(180, 6116, 19);
      }
      else
      {
        result = StringTable.StringCache[180];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 181: offset 6135, length 6, summing to 6141, StringAt182's offset.
    /// </summary>
    public static string StringAt181()
    {
      bool flag = StringTable.StringCache[181] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(181, 6135, 6);
      }
      else
      {
        result = StringTable.StringCache[181];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 182: offset 6141, length 7, summing to 6148, StringAt183's offset.
    /// </summary>
    public static string StringAt182()
    {
      bool flag = StringTable.StringCache[182] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(182, 6141, 7);
      }
      else
      {
        result = StringTable.StringCache[182];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 183: offset 6148, length 9, summing to 6157, StringAt184's offset.
    /// </summary>
    public static string StringAt183()
    {
      bool flag = StringTable.StringCache[183] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(183, 6148, 9);
      }
      else
      {
        result = StringTable.StringCache[183];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 184: offset 6157, length 3, summing to 6160, StringAt185's offset.
    /// </summary>
    public static string StringAt184()
    {
      bool flag = StringTable.StringCache[184] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(184, 6157, 3);
      }
      else
      {
        result = StringTable.StringCache[184];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 185: offset 6160, length 8, summing to 6168, StringAt186's offset.
    /// </summary>
    public static string StringAt185()
    {
      bool flag = StringTable.StringCache[185] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(185, 6160, 8);
      }
      else
      {
        result = StringTable.StringCache[185];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 186: offset 6168, length 6, summing to 6174, StringAt187's offset.
    /// </summary>
    public static string StringAt186()
    {
      bool flag = StringTable.StringCache[186] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(186, 6168, 6);
      }
      else
      {
        result = StringTable.StringCache[186];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 187: offset 6174, length 5, summing to 6179, StringAt188's offset.
    /// </summary>
    public static string StringAt187()
    {
      bool flag = StringTable.StringCache[187] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(187, 6174, 5);
      }
      else
      {
        result = StringTable.StringCache[187];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 188: offset 6179, length 4, summing to 6183, StringAt189's offset.
    /// </summary>
    public static string StringAt188()
    {
      bool flag = StringTable.StringCache[188] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(188, 6179, 4);
      }
      else
      {
        result = StringTable.StringCache[188];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 189: offset 6183, length 5, summing to 6188, StringAt190's offset.
    /// </summary>
    public static string StringAt189()
    {
      bool flag = StringTable.StringCache[189] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(189, 6183, 5);
      }
      else
      {
        result = StringTable.StringCache[189];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 190: offset 6188, length 8, summing to 6196, StringAt191's offset.
    /// </summary>
    public static string StringAt190()
    {
      bool flag = StringTable.StringCache[190] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(190, 6188, 8);
      }
      else
      {
        result = StringTable.StringCache[190];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 191: offset 6196, length 16, summing to 6212, StringAt192's offset.
    /// </summary>
    public static string StringAt191()
    {
      bool flag = StringTable.StringCache[191] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(191, 6196, 16);
      }
      else
      {
        result = StringTable.StringCache[191];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 192: offset 6212, length 5, summing to 6217, StringAt193's offset.
    /// </summary>
    public static string StringAt192()
    {
      bool flag = StringTable.StringCache[192] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(192, 6212, 5);
      }
      else
      {
        result = StringTable.StringCache[192];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 193: offset 6217, length 28, summing to 6245, StringAt194's offset.
    /// </summary>
    public static string StringAt193()
    {
      bool flag = StringTable.StringCache[193] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(193, 6217, 28);
      }
      else
      {
        result = StringTable.StringCache[193];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 194: offset 6245, length 17, summing to 6262, StringAt195's offset.
    /// </summary>
    public static string StringAt194()
    {
      bool flag = StringTable.StringCache[194] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(194, 6245, 17);
      }
      else
      {
        result = StringTable.StringCache[194];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 195: offset 6262, length 66, summing to 6328, StringAt196's offset.
    /// </summary>
    public static string StringAt195()
    {
      bool flag = StringTable.StringCache[195] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(195, 6262, 66);
      }
      else
      {
        result = StringTable.StringCache[195];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 196: offset 6328, length 1, summing to 6329, StringAt197's offset.
    /// </summary>
    public static string StringAt196()
    {
      bool flag = StringTable.StringCache[196] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(196, 6328, 1);
      }
      else
      {
        result = StringTable.StringCache[196];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 197: offset 6329, length 20, summing to 6349, StringAt198's offset.
    /// </summary>
    public static string StringAt197()
    {
      bool flag = StringTable.StringCache[197] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(197, 6329, 20);
      }
      else
      {
        result = StringTable.StringCache[197];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 198: offset 6349, length 2, summing to 6351, StringAt199's offset.
    /// </summary>
    public static string StringAt198()
    {
      bool flag = StringTable.StringCache[198] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(198, 6349, 2);
      }
      else
      {
        result = StringTable.StringCache[198];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 199: offset 6351, length 23, summing to 6374, StringAt200's offset.
    /// </summary>
    public static string StringAt199()
    {
      bool flag = StringTable.StringCache[199] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(199, 6351, 23);
      }
      else
      {
        result = StringTable.StringCache[199];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 200: offset 6374, length 10, summing to 6384, StringAt201's offset.
    /// </summary>
    public static string StringAt200()
    {
      bool flag = StringTable.StringCache[200] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(200, 6374, 10);
      }
      else
      {
        result = StringTable.StringCache[200];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 201: offset 6384, length 16, summing to 6400, StringAt202's offset.
    /// </summary>
    public static string StringAt201()
    {
      bool flag = StringTable.StringCache[201] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(201, 6384, 16);
      }
      else
      {
        result = StringTable.StringCache[201];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 202: offset 6400, length 32, summing to 6432, StringAt203's offset.
    /// </summary>
    public static string StringAt202()
    {
      bool flag = StringTable.StringCache[202] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(202, 6400, 32);
      }
      else
      {
        result = StringTable.StringCache[202];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 203: offset 6432, length 40, summing to 6472, StringAt204's offset.
    /// </summary>
    public static string StringAt203()
    {
      bool flag = StringTable.StringCache[203] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(203, 6432, 40);
      }
      else
      {
        result = StringTable.StringCache[203];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 204: offset 6472, length 31, summing to 6503, StringAt205's offset.
    /// </summary>
    public static string StringAt204()
    {
      bool flag = StringTable.StringCache[204] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(204, 6472, 31);
      }
      else
      {
        result = StringTable.StringCache[204];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 205: offset 6503, length 21, summing to 6524, StringAt206's offset.
    /// </summary>
    public static string StringAt205()
    {
      bool flag = StringTable.StringCache[205] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(205, 6503, 21);
      }
      else
      {
        result = StringTable.StringCache[205];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 206: offset 6524, length 59, summing to 6583, StringAt207's offset.
    /// </summary>
    public static string StringAt206()
    {
      bool flag = StringTable.StringCache[206] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(206, 6524, 59);
      }
      else
      {
        result = StringTable.StringCache[206];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 207: offset 6583, length 33, summing to 6616, StringAt208's offset.
    /// </summary>
    public static string StringAt207()
    {
      bool flag = StringTable.StringCache[207] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(207, 6583, 33);
      }
      else
      {
        result = StringTable.StringCache[207];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 208: offset 6616, length 10, summing to 6626, StringAt209's offset.
    /// </summary>
    public static string StringAt208()
    {
      bool flag = StringTable.StringCache[208] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(208, 6616, 10);
      }
      else
      {
        result = StringTable.StringCache[208];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 209: offset 6626, length 23, summing to 6649, StringAt210's offset.
    /// </summary>
    public static string StringAt209()
    {
      bool flag = StringTable.StringCache[209] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(209, 6626, 23);
      }
      else
      {
        result = StringTable.StringCache[209];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 210: offset 6649, length 20, summing to 6669, StringAt211's offset.
    /// </summary>
    public static string StringAt210()
    {
      bool flag = StringTable.StringCache[210] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(210, 6649, 20);
      }
      else
      {
        result = StringTable.StringCache[210];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 211: offset 6669, length 6, summing to 6675, StringAt212's offset.
    /// </summary>
    public static string StringAt211()
    {
      bool flag = StringTable.StringCache[211] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(211, 6669, 6);
      }
      else
      {
        result = StringTable.StringCache[211];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 212: offset 6675, length 19, summing to 6694, StringAt213's offset.
    /// </summary>
    public static string StringAt212()
    {
      bool flag = StringTable.StringCache[212] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(212, 6675, 19);
      }
      else
      {
        result = StringTable.StringCache[212];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 213: offset 6694, length 32, summing to 6726, StringAt214's offset.
    /// </summary>
    public static string StringAt213()
    {
      bool flag = StringTable.StringCache[213] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(213, 6694, 32);
      }
      else
      {
        result = StringTable.StringCache[213];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 214: offset 6726, length 97, summing to 6823, StringAt215's offset.
    /// </summary>
    public static string StringAt214()
    {
      bool flag = StringTable.StringCache[214] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(214, 6726, 97);
      }
      else
      {
        result = StringTable.StringCache[214];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 215: offset 6823, length 45, summing to 6868, StringAt216's offset.
    /// </summary>
    public static string StringAt215()
    {
      bool flag = StringTable.StringCache[215] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(215, 6823, 45);
      }
      else
      {
        result = StringTable.StringCache[215];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 216: offset 6868, length 2, summing to 6870, StringAt217's offset.
    /// </summary>
    public static string StringAt216()
    {
      bool flag = StringTable.StringCache[216] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(216, 6868, 2);
      }
      else
      {
        result = StringTable.StringCache[216];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 217: offset 6870, length 21, summing to 6891, StringAt218's offset.
    /// </summary>
    public static string StringAt217()
    {
      bool flag = StringTable.StringCache[217] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(217, 6870, 21);
      }
      else
      {
        result = StringTable.StringCache[217];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 218: offset 6891, length 121, summing to 7012, StringAt219's offset.
    /// </summary>
    public static string StringAt218()
    {
      bool flag = StringTable.StringCache[218] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(218, 6891, 121);
      }
      else
      {
        result = StringTable.StringCache[218];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 219: offset 7012, length 18, summing to 7030, StringAt220's offset.
    /// </summary>
    public static string StringAt219()
    {
      bool flag = StringTable.StringCache[219] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(219, 7012, 18);
      }
      else
      {
        result = StringTable.StringCache[219];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 220: offset 7030, length 47, summing to 7077, StringAt221's offset.
    /// </summary>
    public static string StringAt220()
    {
      bool flag = StringTable.StringCache[220] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(220, 7030, 47);
      }
      else
      {
        result = StringTable.StringCache[220];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 221: offset 7077, length 12, summing to 7089, StringAt222's offset.
    /// </summary>
    public static string StringAt221()
    {
      bool flag = StringTable.StringCache[221] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(221, 7077, 12);
      }
      else
      {
        result = StringTable.StringCache[221];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 222: offset 7089, length 18, summing to 7107, StringAt223's offset.
    /// </summary>
    public static string StringAt222()
    {
      bool flag = StringTable.StringCache[222] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(222, 7089, 18);
      }
      else
      {
        result = StringTable.StringCache[222];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 223: offset 7107, length 20, summing to 7127, StringAt224's offset.
    /// </summary>
    public static string StringAt223()
    {
      bool flag = StringTable.StringCache[223] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(223, 7107, 20);
      }
      else
      {
        result = StringTable.StringCache[223];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 224: offset 7127, length 7, summing to 7134, StringAt225's offset.
    /// </summary>
    public static string StringAt224()
    {
      bool flag = StringTable.StringCache[224] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(224, 7127, 7);
      }
      else
      {
        result = StringTable.StringCache[224];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 225: offset 7134, length 13, summing to 7147, StringAt226's offset.
    /// </summary>
    public static string StringAt225()
    {
      bool flag = StringTable.StringCache[225] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(225, 7134, 13);
      }
      else
      {
        result = StringTable.StringCache[225];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 226: offset 7147, length 152, summing to 7299, StringAt227's offset.
    /// </summary>
    public static string StringAt226()
    {
      bool flag = StringTable.StringCache[226] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(226, 7147, 152);
      }
      else
      {
        result = StringTable.StringCache[226];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 227: offset 7299, length 4, summing to 7303, StringAt228's offset.
    /// </summary>
    public static string StringAt227()
    {
      bool flag = StringTable.StringCache[227] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(227, 7299, 4);
      }
      else
      {
        result = StringTable.StringCache[227];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 228: offset 7303, length 12, summing to 7315, StringAt229's offset.
    /// </summary>
    public static string StringAt228()
    {
      bool flag = StringTable.StringCache[228] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(228, 7303, 12);
      }
      else
      {
        result = StringTable.StringCache[228];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 229: offset 7315, length 124, summing to 7439, StringAt230's offset.
    /// </summary>
    public static string StringAt229()
    {
      bool flag = StringTable.StringCache[229] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(229, 7315, 124);
      }
      else
      {
        result = StringTable.StringCache[229];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 230: offset 7439, length 4, summing to 7443, StringAt231's offset.
    /// </summary>
    public static string StringAt230()
    {
      bool flag = StringTable.StringCache[230] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(230, 7439, 4);
      }
      else
      {
        result = StringTable.StringCache[230];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 231: offset 7443, length 13, summing to 7456, StringAt232's offset.
    /// </summary>
    public static string StringAt231()
    {
      bool flag = StringTable.StringCache[231] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(231, 7443, 13);
      }
      else
      {
        result = StringTable.StringCache[231];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 232: offset 7456, length 98, summing to 7554, StringAt233's offset.
    /// </summary>
    public static string StringAt232()
    {
      bool flag = StringTable.StringCache[232] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(232, 7456, 98);
      }
      else
      {
        result = StringTable.StringCache[232];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 233: offset 7554, length 4, summing to 7558, StringAt234's offset.
    /// </summary>
    public static string StringAt233()
    {
      bool flag = StringTable.StringCache[233] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(233, 7554, 4);
      }
      else
      {
        result = StringTable.StringCache[233];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 234: offset 7558, length 15, summing to 7573, StringAt235's offset.
    /// </summary>
    public static string StringAt234()
    {
      bool flag = StringTable.StringCache[234] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(234, 7558, 15);
      }
      else
      {
        result = StringTable.StringCache[234];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 235: offset 7573, length 115, summing to 7688, StringAt236's offset.
    /// </summary>
    public static string StringAt235()
    {
      bool flag = StringTable.StringCache[235] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(235, 7573, 115);
      }
      else
      {
        result = StringTable.StringCache[235];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 236: offset 7688, length 299, summing to 7987, StringAt237's offset.
    /// </summary>
    public static string StringAt236()
    {
      bool flag = StringTable.StringCache[236] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(236, 7688, 299);
      }
      else
      {
        result = StringTable.StringCache[236];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 237: offset 7987, length 3, summing to 7990, StringAt238's offset.
    /// </summary>
    public static string StringAt237()
    {
      bool flag = StringTable.StringCache[237] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(237, 7987, 3);
      }
      else
      {
        result = StringTable.StringCache[237];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 238: offset 7990, length 13, summing to 8003, StringAt239's offset.
    /// </summary>
    public static string StringAt238()
    {
      bool flag = StringTable.StringCache[238] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(238, 7990, 13);
      }
      else
      {
        result = StringTable.StringCache[238];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 239: offset 8003, length 183, summing to 8186, StringAt240's offset.
    /// </summary>
    public static string StringAt239()
    {
      bool flag = StringTable.StringCache[239] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(239, 8003, 183);
      }
      else
      {
        result = StringTable.StringCache[239];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 240: offset 8186, length 14, summing to 8200, StringAt241's offset.
    /// </summary>
    public static string StringAt240()
    {
      bool flag = StringTable.StringCache[240] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(240, 8186, 14);
      }
      else
      {
        result = StringTable.StringCache[240];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 241: offset 8200, length 145, summing to 8345, StringAt242's offset.
    /// </summary>
    public static string StringAt241()
    {
      bool flag = StringTable.StringCache[241] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(241, 8200, 145);
      }
      else
      {
        result = StringTable.StringCache[241];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 242: offset 8345, length 89, summing to 8434, StringAt243's offset.
    /// </summary>
    public static string StringAt242()
    {
      bool flag = StringTable.StringCache[242] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(242, 8345, 89);
      }
      else
      {
        result = StringTable.StringCache[242];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 243: offset 8434, length 16, summing to 8450, StringAt244's offset.
    /// </summary>
    public static string StringAt243()
    {
      bool flag = StringTable.StringCache[243] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(243, 8434, 16);
      }
      else
      {
        result = StringTable.StringCache[243];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 244: offset 8450, length 11, summing to 8461, StringAt245's offset.
    /// </summary>
    public static string StringAt244()
    {
      bool flag = StringTable.StringCache[244] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(244, 8450, 11);
      }
      else
      {
        result = StringTable.StringCache[244];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 245: offset 8461, length 138, summing to 8599, StringAt246's offset.
    /// </summary>
    public static string StringAt245()
    {
      bool flag = StringTable.StringCache[245] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(245, 8461, 138);
      }
      else
      {
        result = StringTable.StringCache[245];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 246: offset 8599, length 3, summing to 8602, StringAt247's offset.
    /// </summary>
    public static string StringAt246()
    {
      bool flag = StringTable.StringCache[246] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(246, 8599, 3);
      }
      else
      {
        result = StringTable.StringCache[246];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 247: offset 8602, length 14, summing to 8616, StringAt248's offset.
    /// </summary>
    public static string StringAt247()
    {
      bool flag = StringTable.StringCache[247] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(247, 8602, 14);
      }
      else
      {
        result = StringTable.StringCache[247];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 248: offset 8616, length 141, summing to 8757, StringAt249's offset.
    /// </summary>
    public static string StringAt248()
    {
      bool flag = StringTable.StringCache[248] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(248, 8616, 141);
      }
      else
      {
        result = StringTable.StringCache[248];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 249: offset 8757, length 39, summing to 8796, StringAt250's offset.
    /// </summary>
    public static string StringAt249()
    {
      bool flag = StringTable.StringCache[249] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(249, 8757, 39);
      }
      else
      {
        result = StringTable.StringCache[249];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 250: offset 8796, length 18, summing to 8814, StringAt251's offset.
    /// </summary>
    public static string StringAt250()
    {
      bool flag = StringTable.StringCache[250] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(250, 8796, 18);
      }
      else
      {
        result = StringTable.StringCache[250];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 251: offset 8814, length 141, summing to 8955, StringAt252's offset.
    /// </summary>
    public static string StringAt251()
    {
      bool flag = StringTable.StringCache[251] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(251, 8814, 141);
      }
      else
      {
        result = StringTable.StringCache[251];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 252: offset 8955, length 9, summing to 8964, StringAt253's offset.
    /// </summary>
    public static string StringAt252()
    {
      bool flag = StringTable.StringCache[252] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(252, 8955, 9);
      }
      else
      {
        result = StringTable.StringCache[252];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 253: offset 8964, length 156, summing to 9120, StringAt254's offset.
    /// </summary>
    public static string StringAt253()
    {
      bool flag = StringTable.StringCache[253] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(253, 8964, 156);
      }
      else
      {
        result = StringTable.StringCache[253];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 254: offset 9120, length 7, summing to 9127, StringAt255's offset.
    /// </summary>
    public static string StringAt254()
    {
      bool flag = StringTable.StringCache[254] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(254, 9120, 7);
      }
      else
      {
        result = StringTable.StringCache[254];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 255: offset 9127, length 12, summing to 9139, StringAt256's offset.
    /// </summary>
    public static string StringAt255()
    {
      bool flag = StringTable.StringCache[255] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(255, 9127, 12);
      }
      else
      {
        result = StringTable.StringCache[255];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 256: offset 9139, length 85, summing to 9224, StringAt257's offset.
    /// </summary>
    public static string StringAt256()
    {
      bool flag = StringTable.StringCache[256] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(256, 9139, 85);
      }
      else
      {
        result = StringTable.StringCache[256];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 257: offset 9224, length 7, summing to 9231, StringAt258's offset.
    /// </summary>
    public static string StringAt257()
    {
      bool flag = StringTable.StringCache[257] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(257, 9224, 7);
      }
      else
      {
        result = StringTable.StringCache[257];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 258: offset 9231, length 13, summing to 9244, StringAt259's offset.
    /// </summary>
    public static string StringAt258()
    {
      bool flag = StringTable.StringCache[258] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(258, 9231, 13);
      }
      else
      {
        result = StringTable.StringCache[258];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 259: offset 9244, length 67, summing to 9311, StringAt260's offset.
    /// </summary>
    public static string StringAt259()
    {
      bool flag = StringTable.StringCache[259] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(259, 9244, 67);
      }
      else
      {
        result = StringTable.StringCache[259];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 260: offset 9311, length 10, summing to 9321, StringAt261's offset.
    /// </summary>
    public static string StringAt260()
    {
      bool flag = StringTable.StringCache[260] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(260, 9311, 10);
      }
      else
      {
        result = StringTable.StringCache[260];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 261: offset 9321, length 96, summing to 9417, StringAt262's offset.
    /// </summary>
    public static string StringAt261()
    {
      bool flag = StringTable.StringCache[261] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(261, 9321, 96);
      }
      else
      {
        result = StringTable.StringCache[261];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 262: offset 9417, length 4, summing to 9421, StringAt263's offset.
    /// </summary>
    public static string StringAt262()
    {
      bool flag = StringTable.StringCache[262] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(262, 9417, 4);
      }
      else
      {
        result = StringTable.StringCache[262];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 263: offset 9421, length 11, summing to 9432, StringAt264's offset.
    /// </summary>
    public static string StringAt263()
    {
      bool flag = StringTable.StringCache[263] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(263, 9421, 11);
      }
      else
      {
        result = StringTable.StringCache[263];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 264: offset 9432, length 63, summing to 9495, StringAt265's offset.
    /// </summary>
    public static string StringAt264()
    {
      bool flag = StringTable.StringCache[264] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(264, 9432, 63);
      }
      else
      {
        result = StringTable.StringCache[264];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 265: offset 9495, length 29, summing to 9524, StringAt266's offset.
    /// </summary>
    public static string StringAt265()
    {
      bool flag = StringTable.StringCache[265] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(265, 9495, 29);
      }
      else
      {
        result = StringTable.StringCache[265];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 266: offset 9524, length 14, summing to 9538, StringAt267's offset.
    /// </summary>
    public static string StringAt266()
    {
      bool flag = StringTable.StringCache[266] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(266, 9524, 14);
      }
      else
      {
        result = StringTable.StringCache[266];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 267: offset 9538, length 151, summing to 9689, StringAt268's offset.
    /// </summary>
    public static string StringAt267()
    {
      bool flag = StringTable.StringCache[267] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(267, 9538, 151);
      }
      else
      {
        result = StringTable.StringCache[267];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 268: offset 9689, length 32, summing to 9721, StringAt269's offset.
    /// </summary>
    public static string StringAt268()
    {
      bool flag = StringTable.StringCache[268] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(268, 9689, 32);
      }
      else
      {
        result = StringTable.StringCache[268];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 269: offset 9721, length 16, summing to 9737, StringAt270's offset.
    /// </summary>
    public static string StringAt269()
    {
      bool flag = StringTable.StringCache[269] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(269, 9721, 16);
      }
      else
      {
        result = StringTable.StringCache[269];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 270: offset 9737, length 14, summing to 9751, StringAt271's offset.
    /// </summary>
    public static string StringAt270()
    {
      bool flag = StringTable.StringCache[270] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(270, 9737, 14);
      }
      else
      {
        result = StringTable.StringCache[270];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 271: offset 9751, length 12, summing to 9763, StringAt272's offset.
    /// </summary>
    public static string StringAt271()
    {
      bool flag = StringTable.StringCache[271] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(271, 9751, 12);
      }
      else
      {
        result = StringTable.StringCache[271];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 272: offset 9763, length 4, summing to 9767, StringAt273's offset.
    /// </summary>
    public static string StringAt272()
    {
      bool flag = StringTable.StringCache[272] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(272, 9763, 4);
      }
      else
      {
        result = StringTable.StringCache[272];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 273: offset 9767, length 5, summing to 9772, StringAt274's offset.
    /// </summary>
    public static string StringAt273()
    {
      bool flag = StringTable.StringCache[273] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(273, 9767, 5);
      }
      else
      {
        result = StringTable.StringCache[273];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 274: offset 9772, length 44, summing to 9816, StringAt275's offset.
    /// </summary>
    public static string StringAt274()
    {
      bool flag = StringTable.StringCache[274] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(274, 9772, 44);
      }
      else
      {
        result = StringTable.StringCache[274];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 275: offset 9816, length 155, summing to 9971, StringAt276's offset.
    /// </summary>
    public static string StringAt275()
    {
      bool flag = StringTable.StringCache[275] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(275, 9816, 155);
      }
      else
      {
        result = StringTable.StringCache[275];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 276: offset 9971, length 10, summing to 9981, StringAt277's offset.
    /// </summary>
    public static string StringAt276()
    {
      bool flag = StringTable.StringCache[276] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(276, 9971, 10);
      }
      else
      {
        result = StringTable.StringCache[276];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 277: offset 9981, length 32, summing to 10013, StringAt278's offset.
    /// </summary>
    public static string StringAt277()
    {
      bool flag = StringTable.StringCache[277] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(277, 9981, 32);
      }
      else
      {
        result = StringTable.StringCache[277];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 278: offset 10013, length 122, summing to 10135, StringAt279's offset.
    /// </summary>
    public static string StringAt278()
    {
      bool flag = StringTable.StringCache[278] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(278, 10013, 122);
      }
      else
      {
        result = StringTable.StringCache[278];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 279: offset 10135, length 6, summing to 10141, StringAt280's offset.
    /// </summary>
    public static string StringAt279()
    {
      bool flag = StringTable.StringCache[279] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(279, 10135, 6);
      }
      else
      {
        result = StringTable.StringCache[279];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 280: offset 10141, length 95, summing to 10236, StringAt281's offset.
    /// </summary>
    public static string StringAt280()
    {
      bool flag = StringTable.StringCache[280] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(280, 10141, 95);
      }
      else
      {
        result = StringTable.StringCache[280];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 281: offset 10236, length 8, summing to 10244, StringAt282's offset.
    /// </summary>
    public static string StringAt281()
    {
      bool flag = StringTable.StringCache[281] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(281, 10236, 8);
      }
      else
      {
        result = StringTable.StringCache[281];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 282: offset 10244, length 84, summing to 10328, StringAt283's offset.
    /// </summary>
    public static string StringAt282()
    {
      bool flag = StringTable.StringCache[282] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(282, 10244, 84);
      }
      else
      {
        result = StringTable.StringCache[282];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 283: offset 10328, length 10, summing to 10338, StringAt284's offset.
    /// </summary>
    public static string StringAt283()
    {
      bool flag = StringTable.StringCache[283] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(283, 10328, 10);
      }
      else
      {
        result = StringTable.StringCache[283];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 284: offset 10338, length 30, summing to 10368, StringAt285's offset.
    /// </summary>
    public static string StringAt284()
    {
      bool flag = StringTable.StringCache[284] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(284, 10338, 30);
      }
      else
      {
        result = StringTable.StringCache[284];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 285: offset 10368, length 133, summing to 10501, StringAt286's offset.
    /// </summary>
    public static string StringAt285()
    {
      bool flag = StringTable.StringCache[285] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(285, 10368, 133);
      }
      else
      {
        result = StringTable.StringCache[285];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 286: offset 10501, length 9, summing to 10510, StringAt287's offset.
    /// </summary>
    public static string StringAt286()
    {
      bool flag = StringTable.StringCache[286] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(286, 10501, 9);
      }
      else
      {
        result = StringTable.StringCache[286];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 287: offset 10510, length 66, summing to 10576, StringAt288's offset.
    /// </summary>
    public static string StringAt287()
    {
      bool flag = StringTable.StringCache[287] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(287, 10510, 66);
      }
      else
      {
        result = StringTable.StringCache[287];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 288: offset 10576, length 7, summing to 10583, StringAt289's offset.
    /// </summary>
    public static string StringAt288()
    {
      bool flag = StringTable.StringCache[288] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(288, 10576, 7);
      }
      else
      {
        result = StringTable.StringCache[288];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 289: offset 10583, length 62, summing to 10645, StringAt290's offset.
    /// </summary>
    public static string StringAt289()
    {
      bool flag = StringTable.StringCache[289] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(289, 10583, 62);
      }
      else
      {
        result = StringTable.StringCache[289];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 290: offset 10645, length 20, summing to 10665, StringAt291's offset.
    /// </summary>
    public static string StringAt290()
    {
      bool flag = StringTable.StringCache[290] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(290, 10645, 20);
      }
      else
      {
        result = StringTable.StringCache[290];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 291: offset 10665, length 5, summing to 10670, StringAt292's offset.
    /// </summary>
    public static string StringAt291()
    {
      bool flag = StringTable.StringCache[291] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(291, 10665, 5);
      }
      else
      {
        result = StringTable.StringCache[291];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 292: offset 10670, length 2, summing to 10672, StringAt293's offset.
    /// </summary>
    public static string StringAt292()
    {
      bool flag = StringTable.StringCache[292] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(292, 10670, 2);
      }
      else
      {
        result = StringTable.StringCache[292];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 293: offset 10672, length 8, summing to 10680, StringAt294's offset.
    /// </summary>
    public static string StringAt293()
    {
      bool flag = StringTable.StringCache[293] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(293, 10672, 8);
      }
      else
      {
        result = StringTable.StringCache[293];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 294: offset 10680, length 5, summing to 10685, StringAt295's offset.
    /// </summary>
    public static string StringAt294()
    {
      bool flag = StringTable.StringCache[294] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(294, 10680, 5);
      }
      else
      {
        result = StringTable.StringCache[294];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 295: offset 10685, length 5, summing to 10690, StringAt296's offset.
    /// </summary>
    public static string StringAt295()
    {
      bool flag = StringTable.StringCache[295] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(295, 10685, 5);
      }
      else
      {
        result = StringTable.StringCache[295];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 296: offset 10690, length 5, summing to 10695, StringAt297's offset.
    /// </summary>
    public static string StringAt296()
    {
      bool flag = StringTable.StringCache[296] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(296, 10690, 5);
      }
      else
      {
        result = StringTable.StringCache[296];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 297: offset 10695, length 41, summing to 10736, StringAt298's offset.
    /// </summary>
    public static string StringAt297()
    {
      bool flag = StringTable.StringCache[297] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(297, 10695, 41);
      }
      else
      {
        result = StringTable.StringCache[297];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 298: offset 10736, length 4, summing to 10740, StringAt299's offset.
    /// </summary>
    public static string StringAt298()
    {
      bool flag = StringTable.StringCache[298] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(298, 10736, 4);
      }
      else
      {
        result = StringTable.StringCache[298];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 299: offset 10740, length 10, summing to 10750, StringAt300's offset.
    /// </summary>
    public static string StringAt299()
    {
      bool flag = StringTable.StringCache[299] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(299, 10740, 10);
      }
      else
      {
        result = StringTable.StringCache[299];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 300: offset 10750, length 11, summing to 10761, StringAt301's offset.
    /// </summary>
    public static string StringAt300()
    {
      bool flag = StringTable.StringCache[300] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(300, 10750, 11);
      }
      else
      {
        result = StringTable.StringCache[300];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 301: offset 10761, length 9, summing to 10770, StringAt302's offset.
    /// </summary>
    public static string StringAt301()
    {
      bool flag = StringTable.StringCache[301] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(301, 10761, 9);
      }
      else
      {
        result = StringTable.StringCache[301];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 302: offset 10770, length 15, summing to 10785, StringAt303's offset.
    /// </summary>
    public static string StringAt302()
    {
      bool flag = StringTable.StringCache[302] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(302, 10770, 15);
      }
      else
      {
        result = StringTable.StringCache[302];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 303: offset 10785, length 15, summing to 10800, StringAt304's offset.
    /// </summary>
    public static string StringAt303()
    {
      bool flag = StringTable.StringCache[303] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(303, 10785, 15);
      }
      else
      {
        result = StringTable.StringCache[303];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 304: offset 10800, length 8, summing to 10808, StringAt305's offset.
    /// </summary>
    public static string StringAt304()
    {
      bool flag = StringTable.StringCache[304] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(304, 10800, 8);
      }
      else
      {
        result = StringTable.StringCache[304];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 305: offset 10808, length 18, summing to 10826, StringAt306's offset.
    /// </summary>
    public static string StringAt305()
    {
      bool flag = StringTable.StringCache[305] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(305, 10808, 18);
      }
      else
      {
        result = StringTable.StringCache[305];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 306: offset 10826, length 4, summing to 10830, StringAt307's offset.
    /// </summary>
    public static string StringAt306()
    {
      bool flag = StringTable.StringCache[306] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(306, 10826, 4);
      }
      else
      {
        result = StringTable.StringCache[306];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 307: offset 10830, length 2, summing to 10832, StringAt308's offset.
    /// </summary>
    public static string StringAt307()
    {
      bool flag = StringTable.StringCache[307] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(307, 10830, 2);
      }
      else
      {
        result = StringTable.StringCache[307];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 308: offset 10832, length 3, summing to 10835, StringAt309's offset.
    /// </summary>
    public static string StringAt308()
    {
      bool flag = StringTable.StringCache[308] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(308, 10832, 3);
      }
      else
      {
        result = StringTable.StringCache[308];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 309: offset 10835, length 9, summing to 10844, StringAt310's offset.
    /// </summary>
    public static string StringAt309()
    {
      bool flag = StringTable.StringCache[309] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(309, 10835, 9);
      }
      else
      {
        result = StringTable.StringCache[309];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 310: offset 10844, length 8, summing to 10852, StringAt311's offset.
    /// </summary>
    public static string StringAt310()
    {
      bool flag = StringTable.StringCache[310] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(310, 10844, 8);
      }
      else
      {
        result = StringTable.StringCache[310];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 311: offset 10852, length 31, summing to 10883, StringAt312's offset.
    /// </summary>
    public static string StringAt311()
    {
      bool flag = StringTable.StringCache[311] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(311, 10852, 31);
      }
      else
      {
        result = StringTable.StringCache[311];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 312: offset 10883, length 45, summing to 10928, StringAt313's offset.
    /// </summary>
    public static string StringAt312()
    {
      bool flag = StringTable.StringCache[312] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(312, 10883, 45);
      }
      else
      {
        result = StringTable.StringCache[312];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 313: offset 10928, length 24, summing to 10952, StringAt314's offset.
    /// </summary>
    public static string StringAt313()
    {
      bool flag = StringTable.StringCache[313] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(313, 10928, 24);
      }
      else
      {
        result = StringTable.StringCache[313];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 314: offset 10952, length 17, summing to 10969, StringAt315's offset.
    /// </summary>
    public static string StringAt314()
    {
      bool flag = StringTable.StringCache[314] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(314, 10952, 17);
      }
      else
      {
        result = StringTable.StringCache[314];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 315: offset 10969, length 18, summing to 10987, StringAt316's offset.
    /// </summary>
    public static string StringAt315()
    {
      bool flag = StringTable.StringCache[315] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(315, 10969, 18);
      }
      else
      {
        result = StringTable.StringCache[315];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 316: offset 10987, length 12, summing to 10999, StringAt317's offset.
    /// </summary>
    public static string StringAt316()
    {
      bool flag = StringTable.StringCache[316] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(316, 10987, 12);
      }
      else
      {
        result = StringTable.StringCache[316];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 317: offset 10999, length 16, summing to 11015, StringAt318's offset.
    /// </summary>
    public static string StringAt317()
    {
      bool flag = StringTable.StringCache[317] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(317, 10999, 16);
      }
      else
      {
        result = StringTable.StringCache[317];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 318: offset 11015, length 16, summing to 11031, StringAt319's offset.
    /// </summary>
    public static string StringAt318()
    {
      bool flag = StringTable.StringCache[318] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(318, 11015, 16);
      }
      else
      {
        result = StringTable.StringCache[318];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 319: offset 11031, length 19, summing to 11050, StringAt320's offset.
    /// </summary>
    public static string StringAt319()
    {
      bool flag = StringTable.StringCache[319] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(319, 11031, 19);
      }
      else
      {
        result = StringTable.StringCache[319];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 320: offset 11050, length 18, summing to 11068, StringAt321's offset.
    /// </summary>
    public static string StringAt320()
    {
      bool flag = StringTable.StringCache[320] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(320, 11050, 18);
      }
      else
      {
        result = StringTable.StringCache[320];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 321: offset 11068, length 11, summing to 11079, StringAt322's offset.
    /// </summary>
    public static string StringAt321()
    {
      bool flag = StringTable.StringCache[321] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(321, 11068, 11);
      }
      else
      {
        result = StringTable.StringCache[321];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 322: offset 11079, length 9, summing to 11088, StringAt323's offset.
    /// </summary>
    public static string StringAt322()
    {
      bool flag = StringTable.StringCache[322] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(322, 11079, 9);
      }
      else
      {
        result = StringTable.StringCache[322];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 323: offset 11088, length 17, summing to 11105, StringAt324's offset.
    /// </summary>
    public static string StringAt323()
    {
      bool flag = StringTable.StringCache[323] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(323, 11088, 17);
      }
      else
      {
        result = StringTable.StringCache[323];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 324: offset 11105, length 30, summing to 11135, StringAt325's offset.
    /// </summary>
    public static string StringAt324()
    {
      bool flag = StringTable.StringCache[324] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(324, 11105, 30);
      }
      else
      {
        result = StringTable.StringCache[324];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 325: offset 11135, length 8, summing to 11143, StringAt326's offset.
    /// </summary>
    public static string StringAt325()
    {
      bool flag = StringTable.StringCache[325] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(325, 11135, 8);
      }
      else
      {
        result = StringTable.StringCache[325];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 326: offset 11143, length 21, summing to 11164, StringAt327's offset.
    /// </summary>
    public static string StringAt326()
    {
      bool flag = StringTable.StringCache[326] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(326, 11143, 21);
      }
      else
      {
        result = StringTable.StringCache[326];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 327: offset 11164, length 189, summing to 11353, StringAt328's offset.
    /// </summary>
    public static string StringAt327()
    {
      bool flag = StringTable.StringCache[327] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(327, 11164, 189);
      }
      else
      {
        result = StringTable.StringCache[327];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 328: offset 11353, length 33, summing to 11386, StringAt329's offset.
    /// </summary>
    public static string StringAt328()
    {
      bool flag = StringTable.StringCache[328] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(328, 11353, 33);
      }
      else
      {
        result = StringTable.StringCache[328];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 329: offset 11386, length 176, summing to 11562, StringAt330's offset.
    /// </summary>
    public static string StringAt329()
    {
      bool flag = StringTable.StringCache[329] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(329, 11386, 176);
      }
      else
      {
        result = StringTable.StringCache[329];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 330: offset 11562, length 2, summing to 11564, StringAt331's offset.
    /// </summary>
    public static string StringAt330()
    {
      bool flag = StringTable.StringCache[330] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(330, 11562, 2);
      }
      else
      {
        result = StringTable.StringCache[330];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 331: offset 11564, length 151, summing to 11715, StringAt332's offset.
    /// </summary>
    public static string StringAt331()
    {
      bool flag = StringTable.StringCache[331] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(331, 11564, 151);
      }
      else
      {
        result = StringTable.StringCache[331];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 332: offset 11715, length 57, summing to 11772, StringAt333's offset.
    /// </summary>
    public static string StringAt332()
    {
      bool flag = StringTable.StringCache[332] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(332, 11715, 57);
      }
      else
      {
        result = StringTable.StringCache[332];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 333: offset 11772, length 5, summing to 11777, StringAt334's offset.
    /// </summary>
    public static string StringAt333()
    {
      bool flag = StringTable.StringCache[333] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(333, 11772, 5);
      }
      else
      {
        result = StringTable.StringCache[333];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 334: offset 11777, length 15, summing to 11792, StringAt335's offset.
    /// </summary>
    public static string StringAt334()
    {
      bool flag = StringTable.StringCache[334] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(334, 11777, 15);
      }
      else
      {
        result = StringTable.StringCache[334];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 335: offset 11792, length 1, summing to 11793, StringAt336's offset.
    /// </summary>
    public static string StringAt335()
    {
      bool flag = StringTable.StringCache[335] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(335, 11792, 1);
      }
      else
      {
        result = StringTable.StringCache[335];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 336: offset 11793, length 2, summing to 11795, StringAt337's offset.
    /// </summary>
    public static string StringAt336()
    {
      bool flag = StringTable.StringCache[336] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(336, 11793, 2);
      }
      else
      {
        result = StringTable.StringCache[336];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 337: offset 11795, length 39, summing to 11834, StringAt338's offset.
    /// </summary>
    public static string StringAt337()
    {
      bool flag = StringTable.StringCache[337] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(337, 11795, 39);
      }
      else
      {
        result = StringTable.StringCache[337];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 338: offset 11834, length 39, summing to 11873, StringAt339's offset.
    /// </summary>
    public static string StringAt338()
    {
      bool flag = StringTable.StringCache[338] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(338, 11834, 39);
      }
      else
      {
        result = StringTable.StringCache[338];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 339: offset 11873, length 3, summing to 11876, StringAt340's offset.
    /// </summary>
    public static string StringAt339()
    {
      bool flag = StringTable.StringCache[339] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(339, 11873, 3);
      }
      else
      {
        result = StringTable.StringCache[339];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 340: offset 11876, length 40, summing to 11916, StringAt341's offset.
    /// </summary>
    public static string StringAt340()
    {
      bool flag = StringTable.StringCache[340] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(340, 11876, 40);
      }
      else
      {
        result = StringTable.StringCache[340];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 341: offset 11916, length 26, summing to 11942, StringAt342's offset.
    /// </summary>
    public static string StringAt341()
    {
      bool flag = StringTable.StringCache[341] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(341, 11916, 26);
      }
      else
      {
        result = StringTable.StringCache[341];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 342: offset 11942, length 101, summing to 12043, StringAt343's offset.
    /// </summary>
    public static string StringAt342()
    {
      bool flag = StringTable.StringCache[342] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(342, 11942, 101);
      }
      else
      {
        result = StringTable.StringCache[342];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 343: offset 12043, length 125, summing to 12168, StringAt344's offset.
    /// </summary>
    public static string StringAt343()
    {
      bool flag = StringTable.StringCache[343] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(343, 12043, 125);
      }
      else
      {
        result = StringTable.StringCache[343];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 344: offset 12168, length 39, summing to 12207, StringAt345's offset.
    /// </summary>
    public static string StringAt344()
    {
      bool flag = StringTable.StringCache[344] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(344, 12168, 39);
      }
      else
      {
        result = StringTable.StringCache[344];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 345: offset 12207, length 26, summing to 12233, StringAt346's offset.
    /// </summary>
    public static string StringAt345()
    {
      bool flag = StringTable.StringCache[345] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(345, 12207, 26);
      }
      else
      {
        result = StringTable.StringCache[345];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 346: offset 12233, length 336, summing to 12569, StringAt347's offset.
    /// </summary>
    public static string StringAt346()
    {
      bool flag = StringTable.StringCache[346] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(346, 12233, 336);
      }
      else
      {
        result = StringTable.StringCache[346];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 347: offset 12569, length 14, summing to 12583, StringAt348's offset.
    /// </summary>
    public static string StringAt347()
    {
      bool flag = StringTable.StringCache[347] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(347, 12569, 14);
      }
      else
      {
        result = StringTable.StringCache[347];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 348: offset 12583, length 35, summing to 12618, StringAt349's offset.
    /// </summary>
    public static string StringAt348()
    {
      bool flag = StringTable.StringCache[348] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(348, 12583, 35);
      }
      else
      {
        result = StringTable.StringCache[348];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 349: offset 12618, length 62, summing to 12680, StringAt350's offset.
    /// </summary>
    public static string StringAt349()
    {
      bool flag = StringTable.StringCache[349] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(349, 12618, 62);
      }
      else
      {
        result = StringTable.StringCache[349];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 350: offset 12680, length 62, summing to 12742, StringAt351's offset.
    /// </summary>
    public static string StringAt350()
    {
      bool flag = StringTable.StringCache[350] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(350, 12680, 62);
      }
      else
      {
        result = StringTable.StringCache[350];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 351: offset 12742, length 3, summing to 12745, StringAt352's offset.
    /// </summary>
    public static string StringAt351()
    {
      bool flag = StringTable.StringCache[351] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(351, 12742, 3);
      }
      else
      {
        result = StringTable.StringCache[351];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 352: offset 12745 with length 515, the largest length passed by any
    /// accessor, summing to 13260, StringAt353's offset.
    /// </summary>
    public static string StringAt352()
    {
      bool flag = StringTable.StringCache[352] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(352, 12745, 515);
      }
      else
      {
        result = StringTable.StringCache[352];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 353: offset 13260, length 22, summing to 13282, StringAt354's offset.
    /// </summary>
    public static string StringAt353()
    {
      bool flag = StringTable.StringCache[353] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(353, 13260, 22);
      }
      else
      {
        result = StringTable.StringCache[353];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 354: offset 13282, length 17, summing to 13299, StringAt355's offset.
    /// </summary>
    public static string StringAt354()
    {
      bool flag = StringTable.StringCache[354] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(354, 13282, 17);
      }
      else
      {
        result = StringTable.StringCache[354];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 355: offset 13299, length 66, summing to 13365, StringAt356's offset.
    /// </summary>
    public static string StringAt355()
    {
      bool flag = StringTable.StringCache[355] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(355, 13299, 66);
      }
      else
      {
        result = StringTable.StringCache[355];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 356: offset 13365, length 34, summing to 13399, StringAt357's offset.
    /// </summary>
    public static string StringAt356()
    {
      bool flag = StringTable.StringCache[356] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(356, 13365, 34);
      }
      else
      {
        result = StringTable.StringCache[356];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 357: offset 13399, length 39, summing to 13438, StringAt358's offset.
    /// </summary>
    public static string StringAt357()
    {
      bool flag = StringTable.StringCache[357] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(357, 13399, 39);
      }
      else
      {
        result = StringTable.StringCache[357];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 358: offset 13438, length 37, summing to 13475, StringAt359's offset.
    /// </summary>
    public static string StringAt358()
    {
      bool flag = StringTable.StringCache[358] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(358, 13438, 37);
      }
      else
      {
        result = StringTable.StringCache[358];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 359: offset 13475, length 5, summing to 13480, StringAt360's offset.
    /// </summary>
    public static string StringAt359()
    {
      bool flag = StringTable.StringCache[359] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(359, 13475, 5);
      }
      else
      {
        result = StringTable.StringCache[359];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 360: offset 13480, length 201, summing to 13681, StringAt361's offset.
    /// </summary>
    public static string StringAt360()
    {
      bool flag = StringTable.StringCache[360] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(360, 13480, 201);
      }
      else
      {
        result = StringTable.StringCache[360];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 361: offset 13681, length 12, summing to 13693, StringAt362's offset.
    /// </summary>
    public static string StringAt361()
    {
      bool flag = StringTable.StringCache[361] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(361, 13681, 12);
      }
      else
      {
        result = StringTable.StringCache[361];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 362: offset 13693, length 18, summing to 13711, StringAt363's offset.
    /// </summary>
    public static string StringAt362()
    {
      bool flag = StringTable.StringCache[362] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(362, 13693, 18);
      }
      else
      {
        result = StringTable.StringCache[362];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 363: offset 13711, length 37, summing to 13748, StringAt364's offset.
    /// </summary>
    public static string StringAt363()
    {
      bool flag = StringTable.StringCache[363] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(363, 13711, 37);
      }
      else
      {
        result = StringTable.StringCache[363];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 364: offset 13748, length 1, summing to 13749, StringAt365's offset.
    /// </summary>
    public static string StringAt364()
    {
      bool flag = StringTable.StringCache[364] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(364, 13748, 1);
      }
      else
      {
        result = StringTable.StringCache[364];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 365: offset 13749, length 96, summing to 13845, StringAt366's offset.
    /// </summary>
    public static string StringAt365()
    {
      bool flag = StringTable.StringCache[365] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(365, 13749, 96);
      }
      else
      {
        result = StringTable.StringCache[365];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 366: offset 13845, length 110, summing to 13955, StringAt367's offset.
    /// </summary>
    public static string StringAt366()
    {
      bool flag = StringTable.StringCache[366] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(366, 13845, 110);
      }
      else
      {
        result = StringTable.StringCache[366];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 367: offset 13955, length 68, summing to 14023, StringAt368's offset.
    /// </summary>
    public static string StringAt367()
    {
      bool flag = StringTable.StringCache[367] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(367, 13955, 68);
      }
      else
      {
        result = StringTable.StringCache[367];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 368: offset 14023, length 44, summing to 14067, StringAt369's offset.
    /// </summary>
    public static string StringAt368()
    {
      bool flag = StringTable.StringCache[368] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(368, 14023, 44);
      }
      else
      {
        result = StringTable.StringCache[368];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 369: offset 14067, length 71, summing to 14138, StringAt370's offset.
    /// </summary>
    public static string StringAt369()
    {
      bool flag = StringTable.StringCache[369] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(369, 14067, 71);
      }
      else
      {
        result = StringTable.StringCache[369];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 370: offset 14138, length 35, summing to 14173, StringAt371's offset.
    /// </summary>
    public static string StringAt370()
    {
      bool flag = StringTable.StringCache[370] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(370, 14138, 35);
      }
      else
      {
        result = StringTable.StringCache[370];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 371: offset 14173, length 153, summing to 14326, StringAt372's offset.
    /// </summary>
    public static string StringAt371()
    {
      bool flag = StringTable.StringCache[371] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(371, 14173, 153);
      }
      else
      {
        result = StringTable.StringCache[371];
      }
      return result;
    }

    /// <summary>
    /// Miss path for slot 372: offset 14326, length 97, summing to 14423, StringAt373's offset.
    /// </summary>
    public static string StringAt372()
    {
      bool flag = StringTable.StringCache[372] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(372, 14326, 97);
      }
      else
      {
        result = StringTable.StringCache[372];
      }
      return result;
    }

    /// <summary>
    /// Highest-numbered accessor: on a miss, slot 373 passes offset 14423 and length 51. Their sum,
    /// 14474, is the largest offset plus length among the accessors, since the offsets only grow
    /// from slot 0 onward.
    /// </summary>
    public static string StringAt373()
    {
      bool flag = StringTable.StringCache[373] == null;
      string result;
      if (flag)
      {
        result = StringTable.DecodeAndCache(373, 14423, 51);
      }
      else
      {
        result = StringTable.StringCache[373];
      }
      return result;
    }
  }
}
