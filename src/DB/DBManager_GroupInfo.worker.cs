/*
 * Turns the current row of an SQLiteDataReader into a GroupInfo. Each column is read by a key from
 * __Internals.dbzi.ro9grkz0, and its text form is converted to an int, long, bool or string.
 * Reading can also write back: when the CID column is 1 and CommonUtil.IsNewContact rejects the
 * row's create date, UpdateGroupNewInvite is called for that row and the returned CID becomes 0.
 * The caller must have moved the reader onto a row before calling.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Data.SQLite;
using System.Linq;

namespace LorraRex.DB
{
    internal partial class DBManager
    {

        /** READ GROUP FUNCTIONS */
        /// <summary>
        /// 
        /// Returns a GroupInfo object from a given dataReader.
        /// 
        /// </summary>
        public GroupInfo GetGroupInfoFromReader(SQLiteDataReader dataReader)
        {
            // CID is read first because the new-invite check below may change it before it reaches
            // the constructor. Int32.Parse throws FormatException on non-numeric text, and that
            // includes the empty string a NULL column gives through ToString.
            int CID = Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("綖㏀ⱓ㈁ⅻ壽䉡鱗綖ر厬鷇\udc37䪟帉ⲓ⢉㋑敻ᾴ忶簹뱥\udd1a귎ﰨᅸ닸夨疮⪘№㊸悝묅귫㻦ቩ壝䓚朅搴囼걾黄⚥₷赙랍∌瑼헧杔", "ꎕ္䂥şᖴ?ㄨﾂ૙ⴼ", 2, 10)].ToString());
            // createDate is kept in a local because three things use it: the new-invite check, the
            // fallback date in the constructor call and a later constructor argument.
            long createDate = Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("䓙䵦敫楉琶鉜䜪픖焧ꒂ⟯띺踣㦭戲", "", 2, 12)].ToString());
            // Only rows with CID 1 are rechecked; any other value passes through unchanged.
            if (CID == 1) {
                if (!CommonUtil.IsNewContact(createDate)) {
                    // Reading the row causes a database call here, passing this row's own column
                    // value as a long and false. The local CID is then set to 0, so the returned
                    // GroupInfo carries 0 instead of 1.
                    UpdateGroupNewInvite(Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("௪ၸ쫩뀛小쾯຿̍㣪", "", 1, 2)].ToString()), false);
                    CID = 0;
                }
            }

            // DirType decides where the fifth constructor argument comes from, and it is also
            // passed on unchanged near the end of the argument list.
            int DirType = Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("ᔛ✔ܠ픣䝿嵙㋖耎倾㯽ꀿ쌕", "歕ᵙ裒̐⎇ᩙ嶪할ᶴ㷜", 1, 8)].ToString());
            // SortDateVal is passed raw as a later argument and, when DirType is 0, is also a
            // candidate for the chosen date.
            long SortDateVal = Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("搡료èӝ㩾ѹۆꂡ㤏ᬘ웳ڗܕ火㳤鰆帻ꏮᰩ", "", 3, 19)].ToString());

            // Arguments are positional, so each column read must stay in the constructor's
            // parameter order. When DirType is 0, the date is SortDateVal unless it is negative,
            // in which case createDate is used: SortDateVal -1 with createDate 1700 gives 1700,
            // while SortDateVal 0 gives 0. Any other DirType reads a further column instead. Flags
            // are true only for exactly 1, so a stored 2 becomes false. One long column turns
            // empty text into "0" before parsing, which avoids the exception an empty value would
            // raise. Another column uses CommonUtil.ParseToLong instead of Int64.Parse.
            GroupInfo groupInfo = new GroupInfo(
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("⵾翨晣﮷濬반뉜", "ꙛퟁ", 1, 2)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("臕籢鼗ꂞ썅쨪렸䘇", "", 1, 7)].ToString(),
                dataReader[@__Internals.dbzi.ro9grkz0("蹲탞ᷙȳ㔼ॅ覃甼넍悆", "", 2, 11)].ToString(),
                dataReader[@__Internals.dbzi.ro9grkz0("ᨿ㩤㬲ᚤ祯䏔➙澦", "༪┴焹囵ḣྩ", 2, 10)].ToString(),
                DirType == 0 ? (SortDateVal < 0 ? createDate : SortDateVal) : Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("欵Σ⬅䧇ষ⦤」Ɩ④", "剒ㇿɕฟ㔸一燪", 2, 16)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("싼㡡靿Ἢ饗꛵捜ѮꊊჭⰤ➪㖳웗佽銆暛", "", 2, 10)].ToString(),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("껓ꃶ۲玶걪镩㷗", "⭒䈇", 2, 11)].ToString()),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("嫅仄敿镗ἣⵏⰆ呈뮎쟧䞯ែ⚨", "", 1, 8)].ToString()) == 1,
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("麋ꮥ營쉩ꑷꃇꞤＧ烃", "螎➢仞", 2, 16)].ToString()),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("璈❪晞⽱岨\uDC31딎쓝", "", 1, 4)].ToString()) == 1,
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("ᔼᔚཟࠟÝ壿", "", 1, 6)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("턥저귺磟ג겈", "鱹惗溨", 2, 9)].ToString(),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("왣穋榚", "", 1, 7)].ToString()),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("獗灞꣉谲톄ᔻ", "뛈텕츯", 1, 7)].ToString()) == 1,
                SortDateVal,
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("楷ꠡ廪携풐᧷㩶쓺郪懦", "ହ瘆", 2, 14)].ToString()),
                CID,
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("獊忪", "쳁춪訴⎂㖐ᙝ", 3, 21)].ToString()) == 1,
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 13)].ToString()),
                CommonUtil.ParseToLong(dataReader[@__Internals.dbzi.ro9grkz0("", "", 4, 26)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 1, 7)].ToString(),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("ܵ圚䙘▙忩冺䳾಍졘遇", "썜㳿桗婂⡦緦戀소", 3, 18)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 14)].ToString(),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 4, 25)].ToString() == "" ? "0" : dataReader[@__Internals.dbzi.ro9grkz0("", "", 4, 25)].ToString()),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("ݏ᤭ேᠣ㰉熱缳̾±଎乊", "㿶", 3, 18)].ToString()),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("飰詸㗁䩕폢댹⑜扆", "ퟠ뒠恞탢낖", 2, 12)].ToString()),
                DirType,
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("쐾䮚Ό뀺읣', '0", "쩄쇳璉", 1, 4)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 14)].ToString(),
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 12)].ToString(),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 14)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 3, 20)].ToString(),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("섎", "", 3, 17)].ToString()),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 14)].ToString()),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("䰫胙", "", 3, 22)].ToString()),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 3, 18)].ToString()),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 16)].ToString()),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("锣⽑", "켗ꘫ", 3, 18)].ToString()),
                createDate,
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 11)].ToString()) == 1,
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 1, 4)].ToString()) == 1,
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "", 3, 17)].ToString()),
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 12)].ToString(),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("曎טִֶָּ֛", "", 2, 13)].ToString()),
                Int64.Parse(dataReader[@__Internals.dbzi.ro9grkz0("ក쩿㾳瑲ֵ㓖춴ꓦ", "★쎉", 2, 16)].ToString()),
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("", "娑維詶锅ᗚ軚࣮«", 2, 10)].ToString()) == 1,
                Int32.Parse(dataReader[@__Internals.dbzi.ro9grkz0("צֳֶ֥", "", 2, 12)].ToString()) == 1,
                dataReader[@__Internals.dbzi.ro9grkz0("", "", 2, 15)].ToString()
            );
            // The reader stays on the same row; it is neither advanced nor closed here.
            return groupInfo;
        }
    }
}
