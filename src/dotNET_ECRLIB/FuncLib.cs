/*
 * Provides stateless helpers for byte buffers: copying, filling and clearing ranges, converting
 * between ASCII hex digits and packed nibbles, XOR checksums, searching and counting patterns, and
 * checking digit strings. Most methods write into caller-supplied arrays at given offsets and
 * check no ranges themselves, so the caller must size every buffer. Higher-level routines are
 * built on these primitives. AddAmt unpacks amounts with BfAscii, adds them digit by digit and
 * repacks them with AscHex. The base-36 routines chain MoveIt and Get2DigitBase36No. The
 * formatting routines turn digit strings into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data ;
namespace dotNET_ECRLIB
{
    
    
    /// <summary>
    /// Has no fields, so every method works only on its arguments; GetBytesFromFile also reads the
    /// file system.
    /// </summary>
    public class FuncLib
    {
        
       /***********************************************************************
       *   Move supplied no of bytes from one buffer to another.
       *   parameters are..
       *   char *dest - pointer to Destination address
       *   char *src  - pointer to Source address
       *   int pos1   - destination offset
       *   int pos2   - source offset
       *   int len    - No of bytes to be moved.
       ************************************************************************/
       public FuncLib()
        {
            
        }
       /// <summary>
       /// Copies len bytes forward, one at a time, from src[pos2] to dest[pos1]. When both are the
       /// same array and the ranges overlap with pos1 &gt; pos2, bytes already written are read
       /// again. A len of 0 or less copies nothing.
       /// </summary>
       public void MoveIt(byte[] dest, byte[] src, int pos1, int pos2, int len)
        {
            int i = 0;
			for (i=0; i < len; i++ )
		                 dest[pos1++] = src[pos2++];
        }
      /***********************************************************************
       *    Move all the bytes from one buffer to another.
       *   parameters are..
       *   char *dest - pointer to Destination address
       *   char *src  - pointer to Source address
       *   int pos1   - destination offset
       *   int pos2   - source offset
       *   int len    - No of bytes to be moved.
       ************************************************************************/
     public void MoveIt(byte[] dest,string srcStr ,int destPos,int srcPos,int len)
        {
             // The string is first turned into ASCII bytes, so srcPos and len count characters,
             // and any non-ASCII character arrives as '?'.
             byte[] src= Encoding.ASCII.GetBytes(srcStr);
            int i = 0;
			for (i=0; i < len; i++ )
		                 dest[destPos++] = src[srcPos++];
        }
       /***********************************************************************
       *   Convert all the bytes from Ascii format to Hex format.
       *   parameters are..
       *   char *dest - pointer to Destination address
       *   char *src  - pointer to Source address
       *   int pos1   - destination offset
       *   int pos2   - source offset
       *   int len    - No of bytes to be converted.
       ************************************************************************/
    public void AscHex(byte[] hex, byte[] pAscii, int pos1,int pos2, int len)
        {
            int i;
			int pos2_new ;
            byte hexVal = 0;
            byte hexVal1 = 0;

			pos2_new = pos2 ;
			// The first pass checks that all len characters from pos2 are hex digits (0-9, A-F,
			// a-f). At the first one that is not, the method returns and hex is left untouched.
			for(i=0; i<len; i++)
			{
				if((pAscii[pos2_new]>=48 && pAscii[pos2_new]<=57 )
				|| (pAscii[pos2_new]>=65 && pAscii[pos2_new]<=70 )
				|| (pAscii[pos2_new]>=97 && pAscii[pos2_new]<=102 ) )

				{
					pos2_new++ ;
					continue ;
				}

				else
					return ;
			}


			pos2_new = pos2 ;

			for( i = 0; i<len; i+=2) 
			{

					// Adding 9 before the shift maps a letter onto its nibble value: 'A' is 65,
					// and 65+9 = 74 = 0x4A gives a high nibble of 0xA0; 'f' is 102, and 102+9 =
					// 111 = 0x6F gives 0xF0. A digit already carries its value in its low nibble,
					// so '1' = 0x31 gives 0x10.
					if( pAscii[pos2_new] >= 48 && pAscii[pos2_new] <= 57)
	                    hexVal = (byte)(( pAscii[pos2_new] << 4 )& 0xf0 );
		                else if(( pAscii[pos2_new] >= 65 && pAscii[pos2_new] <= 70) 
										|| 
							    ( pAscii[pos2_new] >= 97 && pAscii[pos2_new] <= 102 ))
							hexVal = (byte)( ( pAscii[ pos2_new ] + 9  << 4 ) & 0xf0 );

           
					if( pAscii[ pos2_new + 1] >= 48 &&  pAscii[ pos2_new + 1] <= 57)
				     	hexVal1 =  (byte)(( pAscii[ pos2_new +1] ) & 0x0f);
			      	else if( ( pAscii[ pos2_new +1] >= 65 &&  pAscii[pos2_new +1] <= 70 ) || 
				          ((pAscii[pos2_new + 1] >= 97 && pAscii[pos2_new+1 ] <= 102) ) )
				    		hexVal1= (byte)(( pAscii[pos2_new+1] + 9 ) & 0x0f );
						
                // Each pair of characters yields one byte, so "1A" becomes 0x1A, and len
                // characters fill (len+1)/2 bytes starting at pos1.
                hex[pos1++] = (byte)( hexVal | hexVal1 );
					pos2_new +=2 ;
			}
    
		// With an odd len, the last byte has its low nibble forced to F, so "123" packs to 0x12,
		// 0x3F.
		if( len%2 > 0 )
			hex[ pos1-1 ] |=  0x0f ;


			 	 
        }
      /***********************************************************************
       *   fill all the bytes in a buffer with a given pattern.
       *   parameters are..
       *   char *buf  - pointer to address
       *   char pbyte - pattern to be filled with
       *   int pos    - position to start from 
       *   int len    - No of bytes to be filled.
       ************************************************************************/
        public void ChrIt(byte[] buf,byte pbyte,int pos, int len)
        {
            int i = 0;
			// Writes pbyte into len consecutive bytes starting at pos; ClrIt, SpcIt and FFIt do
			// the same with fixed values.
			for (i=0; i < len; i++ )
		                 buf[pos++] = pbyte;
        }
      /***********************************************************************
       *   Convert all the bytes from Hex to Ascii format.
       *   parameters are..
       *   char *bufAscii - pointer to Destination address
       *   char *buf      - pointer to Source address
       *   int pos1       - destination offset
       *   int pos2       - source offset
       *   int len        - No of bytes to be converted.
       ************************************************************************/
    public void BfAscii(byte[] bufAscii, byte[] bufHex,int pos1, int pos2, int len)
		{
			int i;
			int j ;
			byte nVal;
			byte nVal1;

			// Each source byte becomes two characters, so bufAscii needs 2*len bytes from pos1;
			// for example, 0x3F gives '3','F'.
			for( i = 0, j= pos2; i < len ; i++,j++ )
			{
				nVal  =  (byte)(( bufHex[ j ] & 0xf0 ) >> 4 );
				nVal1 =  (byte)( bufHex[ j ] & 0x0f );

				// Nibble values 10–15 get 55 added, which gives uppercase letters: 10+55 = 65 =
				// 'A'.
				if( nVal >= 0 && nVal <= 9 )
					nVal += 48;
				else if( nVal >= 10 && nVal <= 15 )
					nVal += 55;

				if( nVal1 >= 0 && nVal1 <= 9 )
					nVal1 += 48;
				else if( nVal1 >= 10 && nVal1 <= 15 )
					nVal1 += 55;

				bufAscii[pos1++] = nVal;
				bufAscii[pos1++] = nVal1;
			}
		}

       /***********************************************************************
       *   Calculate the longitudinal redundancy check-sum.
       *   parameters are..
       *   char *buf      - pointer to Source address
       *   int pos        - source offset
       *   int len        - No of bytes to calculate from.
       *   returns  char  - lrc value.
       ************************************************************************/
     public byte CalcLRC(byte[] buf, int pos, int len)
		{
			int i;
			byte lrc = 0;
			// XORs the len bytes together. Zero length gives 0, a byte XORed in twice cancels out,
			// and 0x02, 0x03 give 0x01.
			for(i = 0; i < len ; i++)
				lrc ^= buf[pos++];

			return lrc ;
		}
       /***********************************************************************
       *   clears all bytes of in a buffer
       *   parameters are..
       *   char *buf  - pointer to  buffer to cleared
       *   int pos    - start position of buffer.
       *   int len    - No of bytes to cleared.
       ************************************************************************/
    public void ClrIt(byte[] buf, int pos, int len)
		{
			int i;
            i = 0;
			for(i = 0; i < len ; i++)
				buf[pos++] = 0;
		}
  
       /***********************************************************************
       *   returns length a string in a buffer
       *   parameters are..
       *   char *buf      - src buffer
       *   int pos        - start position of buffer.
       *   int maxlen     - maximum length.
       *   returns  int    - string length .
       ************************************************************************/
public  int StrLn( byte[] buf,int pos, int maxlen)
	{
		int ret;
		int len =0;
		ret = maxlen;
              len = maxlen;
              // The scan is capped at the bytes left after pos, so the result never exceeds
              // buf.Length - pos.
              if (  buf.Length - pos < maxlen )
                  len = buf.Length - pos;

		// Returns the index, relative to pos, of the first zero byte, or the capped length when
		// there is none: {'1','2',0} with maxlen 5 gives 2.
		for(ret = 0;ret < len; ret++,pos++)
		{
			
			 if( buf[ pos ]== 0 )break;

		}
		return ret ;
	}
   
    /// <summary>
    /// Adds two packed BCD amounts of len1 and len2 bytes, writes the sum packed at result[pos3],
    /// and returns the carry out of the top digit. Example: {0x00,0x95} + {0x00,0x07} unpack to
    /// "0095" and "0007". Then 5+7 = 12 gives 2 carry 1, 9+0+1 = 10 gives 0 carry 1, then 1 and 0
    /// follow, so result gets 0x01,0x02 and 0 is returned.
    /// </summary>
    public int AddAmt(byte[] amt1, byte[] amt2, int pos1, int pos2, int len1, int len2, byte[] result, int pos3)
    {
        int width = (len1 >= len2) ? len1 : len2;
        byte[] Amt1 = new byte[width * 2];
        byte[] Amt2 = new byte[width * 2];
        byte[] strTgt = new byte[(20)];
        long[] pow = { 0, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000, 10000000000, 100000000000 };
        int o, i, carry = 0, template = 0;
        // Both work buffers start as all '0' characters, and each amount is unpacked right-aligned
        // into them, so the shorter amount is padded on the left to width*2 digits.
        ChrIt(Amt1, 0x30, 0, width * 2);
        ChrIt(Amt2, 0x30, 0, width * 2);
        BfAscii(Amt1, amt1, (width - len1) * 2, pos1, len1);
        BfAscii(Amt2, amt2, (width - len2) * 2, pos2, len2);
        // The unpacked text contains no zero byte, so these lengths come out as len1*2 and len2*2,
        // and template comes out as width*2.
        o = StrLn(Amt1, 0, (len1 * 2));
        i = StrLn(Amt2, 0, (len2 * 2));
        template = (o >= i) ? o : i;
        // Walks from the rightmost digit to the leftmost, passing one carry between positions.
        // strTgt has 20 slots, so width may be at most 10 bytes.
        for (template -= 1; template > -1; template--)
        {
            strTgt[template] = (byte)(Amt1[template] - 0x30 + Amt2[template] - 0x30 + carry);
            if (strTgt[template] > 9)
            {
                carry = 1;
                strTgt[template] = (byte)(strTgt[template] - 9 - 1);
            }
            else
                carry = 0;
            strTgt[template] += 0x30;
        }
        // The digit count stops at the first unused zero slot of strTgt and is capped at 12, so
        // min(width*2, 12) digits are repacked into result.
        AscHex(result, strTgt, pos3, 0, StrLn(strTgt, 0, 12));
        return carry;
    }
     /// <summary>
     /// Returns the difference of the first unequal pair of bytes, whose sign orders the two
     /// ranges, or 0 when all length bytes match.
     /// </summary>
     private static int memcmp(byte[] array1, int offset1,
                                   byte[] array2, int offset2, int length)
            {
                for (int i = 0; i < length; ++i)
                {
                    if (array1[offset1 + i] != array2[offset2 + i])
                    {
                        return array1[offset1 + i] - array2[offset2 + i];
                    }
                }
                return 0;
            }
    /// <summary>
    /// Compares len bytes pairwise from pos1 and pos2. At the first difference it returns 1 or -1
    /// by byte value; it returns 0 when there is no difference or len is 0.
    /// </summary>
    public  int CmpBuf( byte[] buf1, byte[] buf2,
		                                  int pos1, int pos2, int len)
	{
		int ret;
		ret = 0 ;

		for(int i=0 ; i < len;i++,pos1++,pos2++)
			{

				if( buf1[pos1] != buf2[pos2] )
				{
					if( buf1[pos1] > buf2[pos2] ) 
                    {
						ret = 1 ;
                        break;
                    }

					else
                    {
						ret = -1 ;
                        break ;
                    }
				}

			}

        return ret;
	}
    /// <summary>
    /// A three-way comparison of two bytes giving 1, -1 or 0.
    /// </summary>
    public int Compar( byte buf1, byte buf2)
        {
            int ret;

            ret = 0 ;
            if( buf1 != buf2 )
            {
                if( buf1 > buf2 ) 
                    ret = 1 ;

                else
                    ret = -1 ;
            }

            return ret ;
        }

  

    /// <summary>
    /// Turns leading '0' characters into spaces, stopping at the first other byte or after maxlen
    /// bytes: "0012" becomes "  12", and "0000" becomes all spaces.
    /// </summary>
    public  void LeadSpace(byte[] buf, int pos, int maxlen)
        {
	  	int i;
  
	for( i=0 ;i<maxlen ; i++)
	  {
	   if( buf[pos] != '0')
	    break ;
	
	   buf[  pos ] = 	(byte)' ';
				 
	  pos++ ;

	  }

	}
     /// <summary>
     /// Copies from index 0 until StopChar is met or maxlen bytes are done; the stop byte itself is
     /// not copied, and nothing is written after it.
     /// </summary>
     public void MoveTillChar(byte[] dest, byte[] src, int maxlen, byte StopChar )
        {
	  	int i;
  
		for( i=0 ;i<maxlen ; i++)
		{
			if( Compar(src[i] , StopChar ) == 0 )
				break;
			 dest[ i ] = src[ i ];		
		}

	}
      /// <summary>
      /// Copies each byte to the same index, skipping zero and space bytes. Skipped positions in
      /// dest keep whatever they held, so the text is not closed up.
      /// </summary>
      public  void MovTrim(byte[] dest, byte[] src, int maxlen)
        {
	  	int i;
  
		for( i=0 ;i<maxlen ; i++)
		{
			if( src[i] != 0 && src[i] != ' ' )
				dest[ i ] = src[ i ];		
		}

	}
  
        /// <summary>
        /// Copies up to the first zero byte in src, then zero-fills dest from there to maxlen, so
        /// "AB\0x" with maxlen 4 gives "AB\0\0".
        /// </summary>
        public void MoveAscZFill(byte[] dest, byte[] src, int maxlen)
	{
	  	int i;
  
		for( i=0 ;i<maxlen ; i++)
		{
			if( src[i] == 0 )
			{
				while( i < maxlen )
				dest[i++] = 0;
				return ;
			}

		dest[ i ] = src[ i ];		
		}

	}
    
     /// <summary>
     /// Unpacks len BCD bytes into 2*len characters in buf and returns 1 when that digit count is
     /// below minDigits, otherwise 0. The unpacked text holds no zero byte, so the count is len*2;
     /// for example, len 6 with minDigits 13 returns 1.
     /// </summary>
     public int MovAmt(byte[] buf, byte[] bcd, int len,int minDigits, int decPtPos)
	{
		BfAscii( buf, bcd, 0, 0, len);
		if(StrLn(buf, 0 , len*2 ) < minDigits)
			return 1;
        
        return 0;
		}

	
      /// <summary>
      /// Returns the offset from pos of the first endbyte within maxlen bytes, or maxlen when that
      /// byte does not occur.
      /// </summary>
      public   int StrLnChr( byte[] buf, byte endbyte, int pos, int maxlen)
		
	{
		int ret;
		ret = maxlen;
		for(int i = 0;i < maxlen; i++,pos++)
		{
			if( buf[pos] == endbyte )
		{ ret = i; break; }
		}
		return ret ;
	}
     /// <summary>
     /// Looks for endbyte1 followed directly by endbyte2, with both inside the maxlen window, and
     /// returns the offset of endbyte1 from pos, or maxlen. For example, the pair at offsets 4 and
     /// 5 gives 4.
     /// </summary>
     public int StrLnChr2( byte[] buf, byte endbyte1,byte endbyte2, int pos, int maxlen)
        {
            int ret;
            ret = maxlen;
            for (int i = 0; i < maxlen; i++, pos++)
            {
                if (buf[pos] == endbyte1 && i + 1 < maxlen && buf[pos + 1] == endbyte2)
                { ret = i; break; }
            }
            return ret;
        }
     /// <summary>
     /// Returns the absolute index in buf where the first strlen ASCII bytes of str first match, or
     /// -1 when there is no match. Only start offsets whose whole match fits within maxlen bytes of
     /// startpos are tried.
     /// </summary>
     public int StrLnChar_str2(byte[] buf, int startpos, string str, int strlen, int maxlen)
        {
            int ret = -1;
            int i;
            byte[] srcBytes = System.Text.Encoding.ASCII.GetBytes(str);
            for (i = 0; i < maxlen; i++)
            {
                if ((i + strlen) <= maxlen)
                {
                    if (memcmp(buf, i + startpos, srcBytes, 0, strlen) == 0)
                    {
                        ret = i + startpos;
                        break;
                    }
                }
            }
            return ret;
        }
     /// <summary>
     /// Counts non-overlapping matches: after a hit the index jumps past the match, so "AA" in
     /// "AAAA" counts 2, not 3.
     /// </summary>
     public int GetStringCount(byte[] buf, int startpos, string str, int strlen, int maxlen)
        {
            int ret = 0;
            int i;
            byte[] srcBytes = System.Text.Encoding.ASCII.GetBytes(str);
            for (i = 0; i < maxlen; i++)
            {
                if ((i + strlen) <= maxlen)
                {
                    if (memcmp(buf, i + startpos, srcBytes, 0, strlen) == 0)
                    {
                        ret++;
                        i = i + strlen - 1;
                    }
                }
            }
            return ret;
        }
     /// <summary>
     /// Reads the four nibbles of a packed BCD word as decimal digits, from most to least
     /// significant: 0x1234 gives 1234.
     /// </summary>
     public  short Bcd2Bin_Word2(short inp)
	{
        
		short ret=0,i;
		i = inp ;
		if(( i <= 0x7fff))
		{
		ret = (short)((((i & 0xF000) >> 12) & 0x0F) * 1000);
		ret =  (short)(ret+(((( i & 0x0F00 )>> 8)& 0x0F)*100));
		ret = (short)(ret+ (((i & 0x00F0 )>>4 & 0x0f )*10));
		ret = (short)(ret+(( i & 0x000F ) & 0x0F));
		}
		
		return ret;
	}

     public void SpcIt(byte[] buf, int pos, int maxlen)
	 {
		 int i;

		 i=0;
		 while(i<maxlen)
		 {
			 buf[pos]=(byte)'\x20';
			 i++;
			 pos++;
		 }
	 }

	public void FFIt( byte[] buf, int pos, int maxlen )
    	{
    		
    		 int i;
    
    		 i=0;
	
    		 while(i<maxlen)
    		 {
    	 		buf[pos]=(byte)'\xFF';
    		 	i++;
    		 	pos++;
    		 }
    		
    	} 

        /// <summary>
        /// Unlike ChrIt, this always starts at index 0.
        /// </summary>
        public void FillIt( byte[] buf, int maxlen, byte pattern)
	{
		int i;
	
		for(i=0;i<maxlen;i++)
		{
		buf[i]=pattern;
		}
	}

	public  int MovPanAsc(byte[] bufAscii, byte[] bufHex,					      int pos1, int pos2, int len)
		{
			int i;
			int dlen = 0;
			int len1;
			int j;
			// len counts digits, so len1 is the packed byte count (len+1)/2, which is then cut at
			// the first zero byte of bufHex, counted from index 0.
			if (len%2 > 0)
				len1 = (len+1 )/2;
			else
				len1 = len /2; 

            len1 = StrLn(bufHex, 0, len1);

			// Any nibble from A to F in those bytes makes the method return 0 before anything is
			// written.
			for( i = 0; i < len1; i++ )
            {
				if((((bufHex[pos2 + i] & 0xF0) >> 4) >= 10 && ((bufHex[pos2 + i] & 0xF0) >> 4) <= 15) || ((bufHex[pos2 + i] & 0x0F) >= 10 && (bufHex[pos2 + i] & 0x0F) <= 15 ))
					return 0 ;
            }

			// Each high nibble gives one character ORed with 0x30, and each low nibble gives
			// another only when it is 0–9. For example, 8 bytes of digits write 16 characters, and
			// the method returns 19 - 16 = 3.
			for( i = 0, j = pos2; i < len1 ; i++, j++ )
				{
					bufAscii[pos1++] = (byte)((( bufHex[j] & 0xF0) >> 4) | 0x30);
					dlen++;
                    if ((bufHex[ j ] & 0x0F) <= 9)
               		{
				   		bufAscii[pos1++] = (byte)( bufHex[ j ] & 0x0F | 0x30 );
					   	dlen++ ;
                    }
				}

			if(( len % 2 ) == 0 )
			{
                dlen = 19 - dlen;
				return dlen ;
			}

			dlen = 19 -  dlen;
			return dlen ;

		}
       /// <summary>
       /// Returns a new cnt-byte array holding the non-space bytes of the range closed up at the
       /// front and zero-filled behind: "1 2 " gives {'1','2',0,0}.
       /// </summary>
       public  byte [] trim(byte[] num, int pos , int cnt)
        {
              int j =0;
              byte[] temp = new byte[(cnt)];
		for(int i = 0 ; i < cnt ; i++, pos++)
			{
			
			if( num[pos] != ' ' )
				temp[ j++ ] = num[ pos ];
			}
		return temp ;
                     }

    /// <summary>
    /// When var is true, only the part before the first space or 0x1C byte, whichever comes first,
    /// must be digits; otherwise all cnt bytes are checked. An empty part returns true.
    /// </summary>
    public bool IsNumber(byte[] num, int pos , int cnt , bool var)
        {
        bool isNumber = true;
        int i,j;
        i=cnt;	
        j=cnt;	
        if( var )
        {
            i = StrLnChr(num,(byte)' ',pos,cnt);
            j = StrLnChr(num,0x1C,pos,cnt);
	        if (j < i)
		        i = j;
        }

		for( j=0 ; j < i ; j++ , pos++ )
        {
            if( num[ pos ] < 48 || num[ pos ] > 57 )
            {
                isNumber = false;
                break;
            }
        }

            return isNumber ;

        }

      /// <summary>
      /// A len of 0 means the whole array; each byte becomes the char with the same code, 0–255.
      /// </summary>
      public  string ByteArrToString(byte[] Input, int len)
		{
			string str = "";
			if (len == 0)
				len = Input.Length;
			for (int i = 0; i < len; i++)
			{

				str = str + (char)Input[i];
			}

			return str;
		}

      /// <summary>
      /// Keeps only the low 8 bits of each char, so characters above 255 lose their high byte.
      /// </summary>
      public  byte[] StringToByteArr(string str)
		{
			byte[] result = new byte[(str.Length)];
			for (int i = 0; i < str.Length; i++)
			{
				result[i] = (byte)str[i];
			}
			return result;
		}
   
       /*******************************************************
      *   Converts Hex to Ascii format.
      *   parameters are..
      *   char *arr    - pointer to arrays
      *   int inputLen - Length to be converted.
      *   returns char *.
      *   *******************************************************/

      public  byte[] HexToAscString(byte[] arr, int inputLen)
		{
			// Does the same unpacking as BfAscii, but into a new array of 2*inputLen bytes from
			// index 0; 0x37 + 10 = 0x41 gives uppercase letters.
			byte[] outputArr = new byte[(inputLen * 2)];
			int j = 0;
			int i;

			for (i = 0; i < inputLen; i++)
			{

				if ((arr[i] >> 4) >= 0 && (arr[i] >> 4) <= 9)
					outputArr[j++] = (byte)((arr[i] >> 4) + 0x30);
				else if ((arr[i] >> 4) >= 10 && (arr[i] >> 4) <= 15)
					outputArr[j++] = (byte)((arr[i] >> 4) + 0x37); 

				if (((arr[i]) & 0x0f) >= 0 && ((arr[i]) & 0x0f) <= 9)
					outputArr[j++] = (byte)(((arr[i]) & 0x0f) + 0x30);
				else if (((arr[i]) & 0x0f) >= 10 && ((arr[i]) & 0x0f) <= 15)
					outputArr[j++] = (byte)(((arr[i]) & 0x0f) + 0x37);

			}
			return outputArr;
		}


    public string HexToAscString2(byte[] arr, int inputLen)
        {
            // Returns an empty string for zero length, otherwise the unpacked characters as text.
            if (inputLen == 0)
                return "";

            return Encoding.ASCII.GetString(HexToAscString(arr, inputLen));
        }
    /// <summary>
    /// Returns true only if every byte is 0-9, A-F or a-f; zero length gives true.
    /// </summary>
    public bool checkHex(byte[] arr, int inputLen)
        {
            bool rv = true;
            for (int i = 0; i < inputLen; i++)
            {
                if (arr[i] < 48 || arr[i] > 57)
                {
                    if (arr[i] < 65 || arr[i] > 70)
                    {
                        if (arr[i] < 97 || arr[i] > 102)
                            rv = false;
                    }
                }
            }
            return rv;

        }
     
    /// <summary>
    /// Each checkNum overload returns true when every byte in the range is an ASCII digit, and true
    /// for zero length. The string overload converts with ASCII encoding first, so any non-ASCII
    /// character becomes '?' and fails the check.
    /// </summary>
    public bool checkNum(byte[] arr, int inputLen)
        {
            int pos = 0;
            bool rv = true;
          for (int i = 0; i < inputLen; i++)

            {
                if (arr[i + pos] < 48 || arr[i + pos] > 57)
                    rv = false;
            }
            return rv;
        }
        #region checkNum_mine
        public bool checkNum(byte[] arr, int pos, int inputLen)
        {
            bool rv = true;
            for (int i = 0; i < inputLen; i++)

            {
                if (arr[i + pos] < 48 || arr[i + pos] > 57)
                    rv = false;
            }
            return rv;
        }
        #endregion checkNum_mine

        public bool checkNum(string strArr, int inputLen)
        {
            bool rv = true;
            byte[] arr = System.Text.Encoding.ASCII.GetBytes(strArr); ;
            for (int i = 0; i < inputLen; i++)

            {
                if (arr[i] < 48 || arr[i] > 57)
                    rv = false;
            }
            return rv;
        }
     

  
        /// <summary>
        /// Accepts only digits and uppercase A–Z; lowercase letters fail.
        /// </summary>
        public bool checkAlphaNum(byte[] arr, int inputLen)
        {
            bool rv = true;
            for (int i = 0; i < inputLen; i++)
            {
                if (arr[i] < 48 || arr[i] > 57)
                {
                    if (arr[i] < 65 || arr[i] > 90)
                        rv = false;
                }
            }
            return rv;
        }

        /// <summary>
        /// Turns three decimal digit characters into two base-36 symbols. The low nibbles form a
        /// value 0–999, whose quotient and remainder by 36 index baseArr36. Example: "123" gives
        /// 123/36 = 3 and 123 % 36 = 15, so entries 3 and 15; 999 gives entries 27 and 27.
        /// </summary>
        public byte[] Get2DigitBase36No(byte[] arr)
        {
            byte[] baseArr36 = { 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x41, 0x42, 0x43 ,0x44
, 0x45, 0x46 , 0x47 , 0x48 ,0x49, 0x4a ,0x4b
, 0x4c, 0x4d, 0x4e ,0x4f ,0x50 ,0x51, 0x52, 0x53, 0x54, 0x55
,0x56, 0x57, 0x58, 0x59  ,0x5a} ;
            int actno = 0;
            byte[] multi_by = { 100, 10, 1 };
            byte[] ret = new byte[2];

            for (int i = 0; i < 3; i++)
                actno = actno + (multi_by[i] * (arr[i] & 0x0f));
            ret[0] = baseArr36[ actno / 36];
            ret[1] = baseArr36[ actno % 36];

            return ret;
        }

        /// <summary>
        /// Reverses the two-symbol code. Bytes above 0x39 have 0x37 subtracted (0x41 gives 10), and
        /// other bytes keep their low nibble. Then 36*first + second is split into three digit
        /// values 0–9, not characters, so entries 3 and 15 give 123 and {1,2,3}.
        /// </summary>
        public byte[] GetActNoFromBase36No(byte[] arr)
        {
            int result = 0;
            int[] multi_by = { 36, 1 };
            byte[] ret = new byte[3];

            for (int i = 0; i < 2; i++)
                result = result + (multi_by[i] * ((arr[i] > 0x39) ? arr[i] - 0x37 : arr[i] & 0x0f));
            ret[0] = (byte)(result / 100 );
            ret[1] = (byte)((result % 100) / 10 );
            ret[2] = (byte)(result % 10 ) ;

            return ret;
        }

        /// <summary>
        /// Returns a rotated copy, moving every element ShiftPos places, to the right when Rght is
        /// 1 and to the left otherwise; arr is not changed. {1,2,3} rotated right by 1 gives
        /// {3,1,2}, and rotated left by 1 gives {2,3,1}.
        /// </summary>
        public byte[] ShiftByteArr(byte[] arr, byte arrLen, byte ShiftPos , byte Rght )
        {
            byte[] temp = new byte[arrLen];
            byte[] ret = new byte[arrLen];

            MoveIt(ret, arr,0 , 0 , arrLen);
            for (byte i = 0; i < ShiftPos; i++)
            {
                MoveIt(temp, ret, 0, 0, arrLen);
                ChrIt(ret, 00, 0 , arrLen);
                if( Rght  == 1 )
                { 
                    MoveIt( ret, temp, 1 , 0 , arrLen - 1);
	                ret[0] = temp[arrLen - 1];
                }
                else
                { 
                    MoveIt( ret, temp, 0 , 1 , arrLen - 1);
	                ret[ arrLen - 1 ] = temp[ 0 ];
                }
            }
            return ret;
        }
       
        /// <summary>
        /// Encodes 12 digit bytes as four groups of three, each turned into two base-36 symbols,
        /// for 8 bytes in all; GetBase36TidFromSerNo does the same from a string after checking it.
        /// </summary>
        public byte[] GetAucTid(byte[] SerialNo)
        {
            byte[] temp = new byte[3] ;
            byte[] c = new byte [2];
            byte[] buf = new byte[8] ;

            for (int i = 0; i < 4; i++)
            {
                MoveIt(temp, SerialNo, 0, i * 3 , 3);
                c = Get2DigitBase36No(temp);
                MoveIt(buf, c, i * 2, 0, 2);
            }
            c = null;
            temp = null;
            return buf;

        }

        /// <summary>
        /// Converts a binary value up to 9999 to packed BCD, so 1234 gives 0x1234 and 56 gives
        /// 0x0056; larger values return the plain number 9999.
        /// </summary>
        public short BinBcdW(short uwBIN)
        {
            short uwBCD = 0;
            byte tempVar = 0;
            byte r = 0;

            if (uwBIN <= 999)
            {
                tempVar = (byte)((uwBIN) / 100);
                r = (byte)((uwBIN) % 100);
                uwBCD = tempVar;
                uwBCD <<= 8;
            }
            else
            {
                if (uwBIN <= 9999)
                {
                    tempVar = (byte)((uwBIN) / 1000);
                    // r keeps the last two digits, and the hundreds digit is placed separately
                    // just below.
                    r = (byte)((uwBIN) % 100);
                    uwBCD = tempVar;
                    uwBCD <<= 12;

                    tempVar = (byte)(((uwBIN) % 1000) / 100);
                    short byt;
                    byt = tempVar;
                    uwBCD |= (short)( byt << 8);
                }
                else
                {
                    uwBCD = 9999;
                    return uwBCD;
                }
            }

            tempVar = (byte)(r / 10);
            r %= 10;

            uwBCD |= (short)(tempVar << 4);

            uwBCD |= r;
            return uwBCD;
        }


        /// <summary>
        /// Returns an 8-character base-36 code built from the last 12 characters of serialno. It
        /// returns an empty string when serialno is shorter than 12 or those 12 are not all digits.
        /// </summary>
        public string GetBase36TidFromSerNo(string serialno)
        {
            string ret = "";
            if ( serialno.Length < 12)
                return ret;
            string sl = serialno;
            if (serialno.Length > 12)
                sl = serialno.Substring(serialno.Length - 12);

            // Taking last 12 bytes assuming terminal sl no would be upto 12 bytes
            byte[] serNo = System.Text.Encoding.ASCII.GetBytes(sl);

            if (!checkNum(serNo, serNo.Length))
                return ret;

            byte[] temp = new byte[3];
            byte[] c = new byte[2];
            for (int i = 0; i < 12; i = i + 3)
            {
                MoveIt(temp, serNo, 0, i, 3);
                c = Get2DigitBase36No(temp);
                ret += System.Text.Encoding.ASCII.GetString(c);
            }
            c = null;
            temp = null;
            serNo = null;
            return ret;
        }

        /// <summary>
        /// Packs two hex characters into one byte, so "3F" gives 0x3F. If either is not a hex
        /// digit, AscHex writes nothing and 0 is returned.
        /// </summary>
        public byte GetByteFrom2CharString( string inp )
    	{
    		byte[] bytes = System.Text.Encoding.ASCII.GetBytes(inp);
    		byte[] buf  = new byte[ 1 ];
    	     AscHex(buf,bytes,0,0,2 );
    		 bytes = null;
             return buf[0];
    	}
      
        /// <summary>
        /// Builds a 16-byte value from bytes 2–7 of ser and bytes 0–3 of rnd, some placed directly
        /// and some XORed in pairs; ser needs at least 8 bytes and rnd at least 4.
        /// </summary>
        public byte[] GetKey( byte[] ser , byte[] rnd )
    	{
    		byte[] key =  new byte[ 16 ];
              
    		key[ 0] = ser[ 6];
    		key[ 1] = ser[ 4];
    		key[ 2] = ser[ 2];
    		key[ 3] = rnd[3];
    		key[ 4] = (byte)( ser[ 2] ^ rnd[3] );
    		key[ 5] = (byte)( ser[3] ^ rnd[3] );
    		key[ 6] = (byte)( ser[ 6] ^ rnd[1] );
    		key[ 7] = rnd[1];
              key[ 8] = rnd[0];
              key[ 9] = (byte)( ser[4] ^ rnd[2] );
    		key[ 10] = (byte)( ser[ 5] ^ rnd[2] );
    		key[ 11] = (byte)( ser[ 7] ^ rnd[0] );
    		key[ 12] = rnd[2];
    		key[ 13] = ser[7];
    		key[ 14] = ser[3];
    		key[ 15] = ser[ 5];
              return key;
    	}

        /// <summary>
        /// Packs a value below 100 as two BCD digits, so 42 gives 0x42; 100 and above give 0.
        /// </summary>
        public byte BinBcdB(byte ubBIN )
        {
            byte ubBCD = 0;

            if (ubBIN < 100)
            {
                ubBCD = (byte)(ubBIN / 10);
                ubBCD <<= 4;
                ubBCD |= (byte)(ubBIN % 10);
            }
            else
                ubBCD = 0x00;

            return ubBCD;
        }
          //# Binary Conversion to byte array ( C like implementation )
      public byte[] Int2ByteArr(int ii)
        {
            int len = 4;
            byte[] buf = new byte[len];

            for (int i = 0; i < len; i++)
            {

                // Writes the most significant byte first, so 0x01020304 gives {1,2,3,4}.
                buf[i] = (byte)(ii >> ( len - 1 - i) * 8 & 0xFF);

            }
            return buf;

        }

        /// <summary>
        /// Returns a new array with ASCII a–z shifted down by 32 to A–Z; other bytes are copied
        /// unchanged.
        /// </summary>
        public byte[] ToUpperCase( byte[] b )
        {
          byte[]  a = new byte[b.Length ]; 
           for(int i=0; i<b.Length;i++)
            {
                if (b[i] >= 'a' && b[i] <= 'z')
                {
                    a[i] = (byte)(b[i] - 32);
                }
                else
                {
                    a[i] = b[i];
                }
           }
           return a;   
         }

         /// <summary>
         /// Returns a new array with the bytes in reverse order; the input is unchanged.
         /// </summary>
         public byte[] ReverseBuf(byte[] b)
        {
            byte[] temp = new byte[b.Length];
            int i=b.Length-1;
            int j=0;
            while (i>=0)
            {
                temp[j]=b[i];
                j++;
                i--;
            }
            return temp;
        }

         /// <summary>
         /// Treats the trimmed digit string as minor units: it drops leading zeros and puts a
         /// decimal point before the last two digits. "000123" gives "1.23", "5" gives "0.05", and
         /// all zeros or an empty string give "0.00"; any non-digit returns "NOT NUMBER".
         /// </summary>
         public string FormatAmount(string amtStr)
        {

            // : Normalize into DD.CC format
            byte[] amtBytes = System.Text.Encoding.ASCII.GetBytes(amtStr.Trim());
            if (!checkNum(amtBytes, amtBytes.Length))
                return "NOT NUMBER";
            int i;
            for (i = 0; i < amtBytes.Length; i++)
                if (amtBytes[i] != '0')
                    break;
            string m_AS_PCNODEAMT = System.Text.Encoding.ASCII.GetString(amtBytes, i, amtBytes.Length - i);
            int lnAmt = m_AS_PCNODEAMT.Length;
            if (lnAmt > 0)
            {
                if (lnAmt == 1)  // 6 
                    return "0." + "0" + m_AS_PCNODEAMT.Substring(0, 1);
                else if (lnAmt == 2) // 60 
                    return "0." + m_AS_PCNODEAMT.Substring(0, 2);
                else // 600 and above
                    return m_AS_PCNODEAMT.Substring(0, lnAmt - 2) + "." + m_AS_PCNODEAMT.Substring(lnAmt - 2, 2);
            }
            else
                return "0.00";
        }

         /// <summary>
         /// Replaces each char.IsDigit character with the Arabic-Indic digit of the same value. The
         /// UTF-8 bytes 0xD9, 0xA0+n decode to U+0660+n, so '7' becomes U+0667; other characters
         /// pass through unchanged.
         /// </summary>
         public string ConvertToEasternArabicNumerals(string input)
         {
             Decoder decoder = new System.Text.UTF8Encoding().GetDecoder();
             StringBuilder stringBuilder = new StringBuilder();
             char[] characters = new char[1];
             byte[] bytes = new byte[2] { 0xD9, 0xA0 };
             foreach (char ci in input.ToCharArray())
             {
                 if (char.IsDigit(ci))
                 {
                     bytes[1] = Convert.ToByte(0xA0 + char.GetNumericValue(ci));
                     decoder.GetChars(bytes, 0, 2, characters, 0);
                     stringBuilder.Append(characters[0]);
                 }
                 else
                 {
                     stringBuilder.Append(ci);
                 }
             }
             return stringBuilder.ToString();
         }
         /// <summary>
         /// Drops leading zeros from a trimmed digit string and keeps "0" when nothing is left;
         /// non-digit input returns "NOT NUMBER".
         /// </summary>
         public string FormatCount(string cntStr)
         {
             // 000000000000010+ -> 10
             byte[] amtBytes = Encoding.ASCII.GetBytes(cntStr.Trim());
             if (!checkNum(amtBytes, 0, amtBytes.Length))
                 return "NOT NUMBER";
             int i;
             for (i = 0; i < amtBytes.Length; i++)
                 if (amtBytes[i] != '0')
                     break;
             string m_AS_PCNODEAMT = Encoding.ASCII.GetString(amtBytes, i, amtBytes.Length - i);
             if (m_AS_PCNODEAMT == "")
                 m_AS_PCNODEAMT = "0";
             return m_AS_PCNODEAMT;

         }
         /// <summary>
         /// Splits the first 14 characters into groups of 4-2-2 and 2-2-2, joined by dashes, two
         /// spaces and colons; shorter input makes Substring throw.
         /// </summary>
         public string ToYYYY_MM_DD_hh_mm_ss(string dttm)
         {
             return dttm.Substring(0, 4) + "-" + dttm.Substring(4, 2) + "-" + dttm.Substring(6, 2) + "  " + dttm.Substring(8, 2) + ":" + dttm.Substring(10, 2) + ":" + dttm.Substring(12, 2);
         }

         /// <summary>
         /// Returns 1 when every byte in the range is between 32 and 127 inclusive, otherwise 0 at
         /// the first byte outside that range.
         /// </summary>
         public byte CheckAscii(byte[] buf, int pos, int len)
         {
             byte rc = 1;
             for (int i = 0; i < len; i++)
             {
                 if (buf[pos + i] < 32 || buf[pos + i] > 127)
                 {
                     rc = 0;
                     break;
                 }
             }

             return rc;

         }

        /// <summary>
        /// Checks a masked number of ln bytes: length 12 to 19, first six and last four bytes
        /// digits, and every byte between them equal to 42 ('*'). Returns 1 on success, or -1 to -5
        /// for the first rule broken in that order; for example, ln 16 tests the 6 bytes at offsets
        /// 6–11.
        /// </summary>
        public int CheckPanMask (byte[] buf, int ln ) // parameter is the length of the PAN number provided.
        {
        	int retVal = 1;
        	byte[] buff = new byte[ 9] ;
            if ( ln < 12 )
            	retVal =  -1;
        	else if ( ln > 19 )
		        retVal =  -2;
        	else if(! checkNum(buf,0,6) )
        		retVal =  -3;
        	else if(! checkNum(buf,ln-4,4) )
			retVal =  -4;
		else
		{
        	ChrIt(buff,42,0, buff.Length);
            // The middle run is ln - 10 bytes long and buff holds 9, so ln 19 uses all of buff.
            if (CmpBuf(buf,buff,6,0, ln-10) != 0)
           		retVal =  -5;
		}
	return retVal;

        }
        /// <summary>
        /// Right-aligns the text of src, up to its first zero byte, in a new len-byte array padded
        /// with '0' on the left. "123" with len 6 gives "000123"; longer text keeps only its last
        /// len bytes.
        /// </summary>
        public void PadLeftZeroes(byte[] src,int len, out byte[] dest)
        {
            int i, pos;
            byte[] temp = new byte[(len)];
            dest = temp;

            pos = StrLn(src, 0, src.Length);
            for (i = len - 1; i >= 0; --i)
            {       
              
                    if (pos > 0)
                   temp[i] = src[--pos] ;
                else
                   temp[i] = (byte)'0'; 
               
            }
            MoveIt(dest, temp, 0, 0, len);
        }

  
/// <summary>
/// Returns 1 when the file exists and was read, otherwise 0. buf always ends up as a new bytes2Read
/// array holding the start of the file, zero-filled after a shorter file, or all zero when there is
/// no file.
/// </summary>
public int GetBytesFromFile(out byte [] buf , string fname, int bytes2Read)
{
    byte[] buf1 = new byte[bytes2Read];
    int rv = 0;
    if (File.Exists(fname))
    {
        byte[] fileBuf = File.ReadAllBytes(fname);
        if (fileBuf != null)
        {
            if (fileBuf.Length > bytes2Read)
                MoveIt(buf1, fileBuf, 0, 0, bytes2Read);
            else
                MoveIt(buf1, fileBuf, 0, 0, fileBuf.Length );
        
            buf = fileBuf;
            rv = 1;
        }
    }
    buf = buf1;
    return rv;

}



    }
}
