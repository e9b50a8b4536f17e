/*
 * Holds the fields of one input message as fixed-size byte buffers sized by the S_ constants, plus
 * a 25-byte branch code and a 1000-byte custom-data area. The constructor allocates every buffer
 * and then calls clear, which zero-fills them all through the local ClrIt. Calling clear again
 * resets the same buffers for reuse without reallocating them.
 */
using dotNET_ECRLIB;

namespace dotNET_ECRLIB
{
    class InputData
    {
        
        public const int S_Msg_ID = 3;
        public const int S_ECR_No = 3;
        public const int S_ECR_Recpt_No = 10;
        public const int S_Trans_Amt = 12;
        public const int S_Track_2 = 40;
        public const int S_addfield = 50;
        public const int S_ORIGDATE = 8;
      
        public byte[] Msg_ID;
        public byte[] ECR_No;
        public byte[] ECR_Recpt_No;
        public byte[] Trans_Amt;
        public byte[] Track_2;
        public byte[] addfield1;
        public byte[] addfield2;
        public byte[] addfield3;
        public byte[] addfield4;
        public byte[] addfield5;
        public byte[] OriginalDate;
        public byte[] ECR_BranchCode;
        public byte[] CustomData;
        
        public InputData()
        {
            Msg_ID = new byte[S_Msg_ID];
            ECR_No = new byte[S_ECR_No];
            ECR_Recpt_No = new byte[S_ECR_Recpt_No ];
            Trans_Amt = new byte[S_Trans_Amt];
            Track_2 = new byte[S_Track_2];
            addfield1 = new byte[S_addfield];
            addfield2= new byte[S_addfield];
            addfield3 = new byte[S_addfield];
            addfield4 = new byte[S_addfield];
            addfield5 = new byte[S_addfield];
            OriginalDate = new byte[S_ORIGDATE];
            ECR_BranchCode = new byte[25];
            CustomData = new byte[1000];
      
            clear();
            
        }

        /// <summary>
        /// Every buffer must be listed here; one added to the constructor but not here would keep
        /// old data across calls to clear.
        /// </summary>
        public void clear()
        {
            ClrIt(Msg_ID, 0, Msg_ID.Length);
            ClrIt(ECR_No, 0, ECR_No.Length);
            ClrIt(ECR_Recpt_No, 0 ,ECR_Recpt_No.Length);
            ClrIt(Trans_Amt, 0, Trans_Amt.Length);
            ClrIt(Track_2, 0, Track_2.Length);
            ClrIt(addfield1, 0, addfield1.Length);
            ClrIt(addfield2, 0 ,addfield2.Length);
            ClrIt(addfield3, 0 , addfield3.Length);
            ClrIt(addfield4, 0, addfield4.Length);
            ClrIt(addfield5, 0 , addfield5.Length);
            ClrIt(OriginalDate, 0, OriginalDate.Length);
            ClrIt(ECR_BranchCode, 0, ECR_BranchCode.Length);
            ClrIt(CustomData, 0, CustomData.Length);
        }
      /// <summary>
      /// Behaves like FuncLib.ClrIt: writes len zeros starting at pos.
      /// </summary>
      public  void ClrIt(byte[] buf, int pos, int len)
		{
			int i;
            i = 0;
			for(i = 0; i < len ; i++)
				buf[pos++] = 0;
		}
    }
}
