/*
 * Holds one response from the payment side twice over: fixed-size byte buffers, and string fields
 * named the same minus the "b_" prefix. Integer constants give the field widths and size many of
 * the buffers. No methods are declared, so nothing shown here copies bytes into the buffers or
 * turns them into the strings. A new instance has every buffer allocated and zero-filled at its
 * fixed length, and every string field null.
 */
using System;
using System.Linq;

namespace dotNET_ECRLIB
{
    /// <summary>
    /// Has no access modifier, so it is internal to its assembly. Every field is public and
    /// mutable, and no member checks or limits what callers write.
    /// </summary>
    class ResponseData
    {
        /// <summary>
        /// The S_ constants are compile-time byte widths. Some size the buffers below, and the rest
        /// are public so callers can read them. Changing one changes the length of each buffer
        /// built from it.
        /// </summary>
        public const int S_RESPCODE = 3;		/* Result Response Code */
        public const int S_ECRNO = 3;		/* ECR Receipt Reference */
        public const int S_AMOUNT = 12;		/* Transaction Amount */
        public const int S_CARDNO = 20;			/* Card Number                          */
        public const int S_EXPDATE = 4;		/* Card Expiry Date                     */
        public const int S_AUTH = 6;		/* Authorization Code                   */
        public const int S_TXDATE = 4;		/* Transaction Date                     */
        public const int S_TXTIME = 6;		/* Transaction Time                     */
        public const int S_TXSTAN = 12;		/* Transaction System Trace and Audit Number        */
        public const int S_ECRRCPT = 10;	/* ECR Receipt Number or Input Data                 */
        public const int S_CARDTYPE = 10;/* Card Type/Brand                      */
        public const int S_TCNAME = 32; /* TCNAME                               */
        public const int S_TRDTTM = 12; /* Transaction date time                */
        public const int S_ISAQSAMAID = 4;/* MERCH CATE CODE OR ACQ SAMA ID    */
        public const int S_AQACCID = 15;	/* ACQ_ID OR MERCHANT ID            */
        public const int S_AQTID = 16;	/* ACQ TID OR TERMINAL ID             */
        public const int S_TID = 16;		/* Terminal ID                          */
        public const int S_ISMERCHCATCODE = 4;	/* isFromCard OR MERCH CAT CODE     */
        public const int S_IDData = 70;
        public const int S_TRSTAN = 6;
        public const int S_TID_MID_MCC_RRN_STAN_BANK = 63;
        public const int S_TRAPPTEXT = 17;
        public const int S_EMVData = 120;/* EMV Data */
        public const int S_ISID = 2;/*  IS ID ARCUS OR CITC OR COMPASS */
        public const int S_SIGN_TXT = 42;/* Signature Text */
        public const int S_ORIGDATE = 8;
        public const int S_txTID = 16;/* Terminal ID */
        public const int S_ECR_IDData = 80;
        /// <summary>
        /// Aliases S_EMVData, so it stays 120 and follows any change to S_EMVData. It sizes
        /// b_ECR_EMVData, while b_EMVDATA_STR uses S_EMVData directly, so both buffers are always
        /// the same length.
        /// </summary>
        public const int S_ECR_EMVData = S_EMVData;
        public const int S_ECR_RspMsg = 133;	/* response text messge from server */

        /// <summary>
        /// Strings for callers to read. Every one starts null until something assigns it, so a
        /// reader must handle null as well as empty text.
        /// </summary>
        public string ecrno101;
        public string ecrreceipt101;
        public string amount101;
        public string rescode101;
        public string cardno101;
        public string expiry101;
        public string cardtype101;
        public string auth101;
        public string txdate101;
        public string txtime101;
        public string stan101;
        public string rcptData;
        public string txTID101;
        public string ECR_IDData;
        public string ECR_EMVData;
        public string ECR_RspMsg;
        public string ECR_VersionEcho;
        public string addFld2;
        public string addFld3;
        public string addFld4;
        public string addFld5;
        public string addFld6;
        public string addFld7;
        /// <summary>
        /// The receipt text fields come in pairs, one ending _EN and one _AR. Each pair has its own
        /// matching pair of buffers.
        /// </summary>
        public string TCNAME_EN;
        public string TCADDR_EN;
        public string TCCITY_EN;

        public string TCNAME_AR;
        public string TCADDR_AR;
        public string TCCITY_AR;

        public string ST_DATE;
        public string ST_TIME;
        public string BANK_ID;
        public string MID;
        public string TID;
        public string MCC;
        public string STAN;
        public string RRN;
        public string CSH_AR;
        public string CSH_EN;

        public string TXN_TYPE;
        public string TXN_AR;
        public string TXN_EN;
        public string TXNAMT_AR;
        public string TXNAMT_EN;
        public string TXNAMT_TXT_AR;
        public string TXNAMT_TXT_EN;

        public string PAN_STR;

        public string CBAMT_AR;
        public string CBAMT_EN;
        public string CBAMT_TXT_AR;
        public string CBAMT_TXT_EN;

        public string BASEAMT_AR;
        public string BASEAMT_EN;
        public string BASEAMT_TXT_AR;
        public string BASEAMT_TXT_EN;

        public string RESP_AR;
        public string RESP_EN;
        public string RESP_TXT_AR;
        public string RESP_TXT_EN;

        public string SIGN_TXT1_AR;
        public string SIGN_TXT1_EN;
        public string SIGN_TXT2;
        public string SIGN_TXT3_AR;
        public string SIGN_TXT3_EN;

        public string AUTH_TXT_AR;
        public string AUTH_TXT_EN;
        public string AUTH_AR;
        public string AUTH_EN;

        public string END_DATE_STR;
        public string END_TIME_STR;
        public string COPY_STR_AR;
        public string COPY_STR_EN;

        public string EMVDATA_STR;
        public string QRDATA_STR;
        public string FTR_MADA_AR;
        public string FTR_MADA_EN;
        public string FTR_RCPT_AR;
        public string FTR_RCPT_EN;

        public string CAMPAIGN_AR;
        public string CAMPAIGN_EN;

        /// <summary>
        /// Every buffer is created once per instance at a fixed length and can never grow. For
        /// example, b_amount101 holds exactly S_AMOUNT = 12 bytes, and indexing at 12 or beyond
        /// throws IndexOutOfRangeException. Unused trailing bytes stay zero.
        /// </summary>
        public byte[] b_ecrno101 = new byte[S_ECRNO];
        public byte[] b_ecrreceipt101 = new byte[S_ECRRCPT];
        public byte[] b_amount101 = new byte[S_AMOUNT];
        public byte[] b_rescode101 = new byte[S_RESPCODE];
        public byte[] b_cardno101 = new byte[S_CARDNO];
        public byte[] b_expiry101 = new byte[S_EXPDATE];
        public byte[] b_cardtype101 = new byte[S_CARDTYPE];
        public byte[] b_auth101 = new byte[S_AUTH];
        public byte[] b_txdate101 = new byte[S_TXDATE];
        public byte[] b_txtime101 = new byte[S_TXTIME];
        /// <summary>
        /// Sized by S_TXSTAN, so it is 12 bytes. b_STAN further down is a separate 6-byte buffer,
        /// so the two trace-number fields have different lengths.
        /// </summary>
        public byte[] b_stan101 = new byte[S_TXSTAN];
        /// <summary>
        /// The largest buffer, with a literal length of 10000 bytes. It is allocated with every
        /// instance whether or not receipt data is present.
        /// </summary>
        public byte[] b_rcptData = new byte[10000];
        public byte[] b_txTID101 = new byte[S_txTID];
        public byte[] b_ECR_IDData = new byte[S_ECR_IDData];
        public byte[] b_ECR_EMVData = new byte[S_ECR_EMVData];
        public byte[] b_ECR_RspMsg = new byte[S_ECR_RspMsg];
        /// <summary>
        /// From here the lengths are mostly literal numbers rather than S_ constants. Changing a
        /// constant will not resize these buffers.
        /// </summary>
        public byte[] b_ECR_VersionEcho = new byte[40];
        public byte[] b_addFld2 = new byte[100];
        public byte[] b_addFld3 = new byte[100];
        public byte[] b_addFld4 = new byte[100];
        public byte[] b_addFld5 = new byte[100];
        public byte[] b_addFld6 = new byte[100];
        public byte[] b_addFld7 = new byte[100];
        public byte[] b_TCNAME_EN = new byte[S_TCNAME];
        public byte[] b_TCADDR_EN = new byte[32];
        public byte[] b_TCCITY_EN = new byte[32];

        /// <summary>
        /// The Arabic name buffer uses S_TCNAME, the same as b_TCNAME_EN, so both names are limited
        /// to 32 bytes. The address and city buffers use a literal 32.
        /// </summary>
        public byte[] b_TCNAME_AR = new byte[S_TCNAME];
        public byte[] b_TCADDR_AR = new byte[32];
        public byte[] b_TCCITY_AR = new byte[32];

        public byte[] b_ST_DATE = new byte[6];
        public byte[] b_ST_TIME = new byte[6];
        public byte[] b_BANK_ID = new byte[4];
        /// <summary>
        /// Sized by S_AQACCID, so it is 15 bytes. b_TID below uses S_TID, so it is 16 bytes. The
        /// merchant and terminal IDs therefore have different lengths.
        /// </summary>
        public byte[] b_MID = new byte[S_AQACCID];
        public byte[] b_TID = new byte[S_TID];
        public byte[] b_MCC = new byte[4];
        public byte[] b_STAN = new byte[6];
        public byte[] b_RRN = new byte[12];
        public byte[] b_CSH_AR = new byte[26];
        public byte[] b_CSH_EN = new byte[26];

        public byte[] b_TXN_TYPE = new byte[2];
        public byte[] b_TXN_AR = new byte[32];
        public byte[] b_TXN_EN = new byte[32];
        public byte[] b_TXNAMT_AR = new byte[32];
        public byte[] b_TXNAMT_EN = new byte[32];
        public byte[] b_TXNAMT_TXT_AR = new byte[32];
        public byte[] b_TXNAMT_TXT_EN = new byte[32];

        /// <summary>
        /// A literal 20 bytes, the same value as S_CARDNO that sizes b_cardno101. The two are not
        /// linked, so editing one size does not change the other.
        /// </summary>
        public byte[] b_PAN_STR = new byte[20];

        /// <summary>
        /// The cashback and base amount buffers are 18 bytes for values and 15 bytes for their
        /// labels, in both languages.
        /// </summary>
        public byte[] b_CBAMT_AR = new byte[18];
        public byte[] b_CBAMT_EN = new byte[18];
        public byte[] b_CBAMT_TXT_AR = new byte[15];
        public byte[] b_CBAMT_TXT_EN = new byte[15];

        public byte[] b_BASEAMT_AR = new byte[18];
        public byte[] b_BASEAMT_EN = new byte[18];
        public byte[] b_BASEAMT_TXT_AR = new byte[15];
        public byte[] b_BASEAMT_TXT_EN = new byte[15];

        public byte[] b_RESP_AR = new byte[16];
        public byte[] b_RESP_EN = new byte[16];
        /// <summary>
        /// The response text buffers are 42 bytes, equal to S_SIGN_TXT, though given as a literal.
        /// </summary>
        public byte[] b_RESP_TXT_AR = new byte[42];
        public byte[] b_RESP_TXT_EN = new byte[42];

        public byte[] b_SIGN_TXT1_AR = new byte[32];
        public byte[] b_SIGN_TXT1_EN = new byte[32];
        public byte[] b_SIGN_TXT2 = new byte[S_SIGN_TXT];
        public byte[] b_SIGN_TXT3_AR = new byte[S_SIGN_TXT];
        public byte[] b_SIGN_TXT3_EN = new byte[S_SIGN_TXT];

        public byte[] b_AUTH_TXT_AR = new byte[32];
        public byte[] b_AUTH_TXT_EN = new byte[32];
        public byte[] b_AUTH_AR = new byte[32];
        public byte[] b_AUTH_EN = new byte[32];

        /// <summary>
        /// The end date and time buffers are 6 bytes each, the same as b_ST_DATE and b_ST_TIME.
        /// </summary>
        public byte[] b_END_DATE_STR = new byte[6];
        public byte[] b_END_TIME_STR = new byte[6];
        public byte[] b_COPY_STR_AR = new byte[32];
        public byte[] b_COPY_STR_EN = new byte[32];

        /// <summary>
        /// The EMV string buffer shares its 120-byte width with b_ECR_EMVData. The QR buffer after
        /// it has a literal 200 bytes.
        /// </summary>
        public byte[] b_EMVDATA_STR = new byte[S_EMVData];
        public byte[] b_QRDATA_STR = new byte[200];

        public byte[] b_FTR_MADA_AR = new byte[32];
        public byte[] b_FTR_MADA_EN = new byte[32];
        public byte[] b_FTR_RCPT_AR = new byte[32];
        public byte[] b_FTR_RCPT_EN = new byte[32];

        /// <summary>
        /// The campaign text buffers are the widest per-language fields at 128 bytes each, four
        /// times the usual 32-byte receipt line buffer.
        /// </summary>
        public byte[] b_CAMPAIGN_AR = new byte[128];
        public byte[] b_CAMPAIGN_EN = new byte[128];
    }
}
