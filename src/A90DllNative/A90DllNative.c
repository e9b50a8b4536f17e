/* A90DllNative: the native part of ECRLIB, called by ECRLIB.cs through DllImport.
 * It builds the ECR's request frame and takes the DATA out of the terminal's response,
 * in the frame format of ECRLIB.cs. The arrays come from C# without their lengths: each field
 * is read up to its first 0 byte and never much past its size. */
#include <stddef.h>
#include <string.h>

#define STX 0x02
#define ETX 0x03
#define FS  0x1C

#define S_MSG_ID    3
#define S_ECR_NO    3
#define S_ECR_RCPT  10
#define S_AMOUNT    12
#define S_ADDFIELD  50

#define ERR_MSG_ID  0x1001
#define ERR_ECR_NO  0x1002
#define ERR_RCPT    0x1003
#define ERR_AMOUNT  0x1004

typedef unsigned char BYTE;

/* length of a field up to its first 0 byte, at most maxlen; a missing field is empty */
static int FieldLn(const BYTE *fld, int maxlen)
{
    int i;

    if (fld == NULL)
        return 0;
    for (i = 0; i < maxlen; i++)
    {
        if (fld[i] == 0)
            break;
    }
    return i;
}

static int IsDigits(const BYTE *buf, int len)
{
    int i;

    for (i = 0; i < len; i++)
    {
        if (buf[i] < '0' || buf[i] > '9')
            return 0;
    }
    return 1;
}

/* the field in size bytes, padded on the left with '0' as FuncLib.PadLeftZeroes does */
static void PadLeftZeroes(BYTE *dest, const BYTE *src, int len, int size)
{
    int i;

    for (i = 0; i < size - len; i++)
        dest[i] = '0';
    for (i = 0; i < len; i++)
        dest[size - len + i] = src[i];
}

static BYTE CalcLRC(const BYTE *buf, int len)
{
    BYTE lrc = 0;
    int i;

    for (i = 0; i < len; i++)
        lrc ^= buf[i];
    return lrc;
}

/* a digit field of at most size digits: its length, or -1 where it is longer or not digits */
static int DigitFieldLn(const BYTE *fld, int size)
{
    int len = FieldLn(fld, size + 1);

    if (len > size || !IsDigits(fld, len))
        return -1;
    return len;
}

int Test(int a, int b)
{
    return a + b;
}

/* STX H1 H2 ID LLLL DATA ETX LRC into arr; its length, or 0x1000 + a code for a refused field */
int BuildReqMsg(BYTE *Txn, BYTE *Msg, BYTE *Rcpt, BYTE *S1, BYTE *A1, BYTE *A2, BYTE *A3, BYTE *A4, BYTE *A5, int log, BYTE *arr, int ecrConst, BYTE *CustomData, int CustomDataLn)
{
    BYTE *addfields[5];
    int ecrNoLn, rcptLn, amtLn, dataLn, ln, pos, lenPos, i;

    if (FieldLn(Txn, S_MSG_ID + 1) != S_MSG_ID)
        return ERR_MSG_ID;
    for (i = 0; i < S_MSG_ID; i++)
    {
        if (Txn[i] < 'A' || Txn[i] > 'Z')
            return ERR_MSG_ID;
    }
    ecrNoLn = DigitFieldLn(Msg, S_ECR_NO);
    if (ecrNoLn < 0)
        return ERR_ECR_NO;
    rcptLn = DigitFieldLn(Rcpt, S_ECR_RCPT);
    if (rcptLn < 0)
        return ERR_RCPT;
    amtLn = DigitFieldLn(S1, S_AMOUNT);
    if (amtLn < 0)
        return ERR_AMOUNT;

    pos = 0;
    arr[pos++] = STX;
    arr[pos++] = (BYTE)((ecrConst >> 8) & 0xFF);
    arr[pos++] = (BYTE)(ecrConst & 0xFF);
    memcpy(arr + pos, Txn, S_MSG_ID);
    pos += S_MSG_ID;
    lenPos = pos;
    pos += 4;
    PadLeftZeroes(arr + pos, Msg, ecrNoLn, S_ECR_NO);
    pos += S_ECR_NO;
    PadLeftZeroes(arr + pos, Rcpt, rcptLn, S_ECR_RCPT);
    pos += S_ECR_RCPT;
    PadLeftZeroes(arr + pos, S1, amtLn, S_AMOUNT);
    pos += S_AMOUNT;
    addfields[0] = A1;
    addfields[1] = A2;
    addfields[2] = A3;
    addfields[3] = A4;
    addfields[4] = A5;
    for (i = 0; i < 5; i++)
    {
        arr[pos++] = FS;
        ln = FieldLn(addfields[i], S_ADDFIELD);
        if (ln > 0)
            memcpy(arr + pos, addfields[i], ln);
        pos += ln;
    }
    if (CustomDataLn > 0)
    {
        arr[pos++] = FS;
        memcpy(arr + pos, CustomData, CustomDataLn);
        pos += CustomDataLn;
    }
    dataLn = pos - lenPos - 4;
    for (i = 3; i >= 0; i--)
    {
        arr[lenPos + i] = (BYTE)('0' + dataLn % 10);
        dataLn /= 10;
    }
    arr[pos++] = ETX;
    arr[pos] = CalcLRC(arr + 1, pos - 1);
    pos++;
    return pos;
}

/* like Test, a first call that shows at once whether the library loads; it builds the request as BuildReqMsg does */
int Test2(BYTE *a, BYTE *b, BYTE *c, BYTE *d, BYTE *a1, BYTE *a2, BYTE *a3, BYTE *a4, BYTE *a5, int log, BYTE *bfr, int cnst, BYTE *bf2, int ln)
{
    return BuildReqMsg(a, b, c, d, a1, a2, a3, a4, a5, log, bfr, cnst, bf2, ln);
}

/* the DATA of the response frame (STX H1 H2 "RSP" LLLL DATA ETX LRC) in InBuf into outBfr: its length, or 0 */
int ExtractResponse(BYTE *InBuf, int inLen, BYTE *outBfr, int ecrType, BYTE *ECR_No, BYTE *ECR_Recpt_No, BYTE *Trans_Amt, int verifyEcrNo, BYTE *Msg_ID, int log)
{
    BYTE key[S_ECR_NO + S_ECR_RCPT + S_AMOUNT];
    int rsp, dataLn, etx, i;

    for (rsp = 3; rsp + 7 <= inLen; rsp++)
    {
        if (InBuf[rsp - 3] != STX || InBuf[rsp] != 'R' || InBuf[rsp + 1] != 'S' || InBuf[rsp + 2] != 'P')
            continue;
        if (!IsDigits(InBuf + rsp + 3, 4))
            continue;
        dataLn = 0;
        for (i = 3; i < 7; i++)
            dataLn = dataLn * 10 + (InBuf[rsp + i] - '0');
        etx = rsp + 7 + dataLn;
        if (etx + 1 >= inLen || InBuf[etx] != ETX)
            continue;
        if (InBuf[etx + 1] != CalcLRC(InBuf + rsp - 2, etx - rsp + 3))
            continue;
        if (verifyEcrNo == 1) /* a response sent again must echo the request's padded ECR no, receipt no and amount */
        {
            PadLeftZeroes(key, ECR_No, FieldLn(ECR_No, S_ECR_NO), S_ECR_NO);
            PadLeftZeroes(key + S_ECR_NO, ECR_Recpt_No, FieldLn(ECR_Recpt_No, S_ECR_RCPT), S_ECR_RCPT);
            PadLeftZeroes(key + S_ECR_NO + S_ECR_RCPT, Trans_Amt, FieldLn(Trans_Amt, S_AMOUNT), S_AMOUNT);
            if (dataLn < (int)sizeof(key) || memcmp(InBuf + rsp + 7, key, sizeof(key)) != 0)
                return 0;
        }
        memcpy(outBfr, InBuf + rsp + 7, dataLn);
        return dataLn;
    }
    return 0;
}
