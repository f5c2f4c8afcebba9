/*
 * Turns 24-bit pixel data into one 2-bit level per pixel and packs those levels four to a byte.
 * grey must run first to fill the one-byte-per-pixel buffer. ordered, diffuse or twobit then
 * rewrite that buffer in place with values 0-3, where 0 is lightest and 3 darkest, and frameconv
 * packs the result into the output array.
 */
using System;

public class Utils 
{
	/// <summary>
	/// 8x8 threshold matrix with values 0-63, compared against pixels reduced to six bits.
	/// </summary>
	private byte[,] pattern = {
		{  0, 32,  8, 40,  2, 34, 10, 42}, 
		{ 48, 16, 56, 24, 50, 18, 58, 26}, 
		{ 12, 44,  4, 36, 14, 46,  6, 38}, 
		{ 60, 28, 52, 20, 62, 30, 54, 22}, 
		{  3, 35, 11, 43,  1, 33,  9, 41}, 
		{ 51, 19, 59, 27, 49, 17, 57, 25}, 
		{ 15, 47,  7, 39, 13, 45,  5, 37}, 
		{ 63, 31, 55, 23, 61, 29, 53, 21}	};

	
	/// <summary>
	/// Grey levels for the four 2-bit values: index 0 is white and 3 is black.
	/// </summary>
	private byte[] cycol =  { 255, 171, 85, 0};
	
	//////////////////////////////////////////////////////////////////////////
	//////////////////////////////////////////////////////////////////////////
	//////////////////////////////////////////////////////////////////////////

	public void ordered(byte[] gray, int w, int h)
	{
		int pos=0;
		int y=0,x=0;
		int pix;

		for (int py=0;py<h;py++)
		{
			for (int px=0;px<w;px++)
			{
				// Dropping two bits maps 0-255 to 0-63, the range of the thresholds; the matrix is
				// indexed with x first, and both indices wrap every 8 pixels.
				pix = gray[pos]>>2;
				if (pix < pattern[x,y])
				{
					// Below the threshold the pixel gets a level from its brightness band: gray
					// 100 gives pix 25, and against threshold 32 it becomes 3 - 1 = 2; at or above
					// the threshold it becomes 0.
					gray[pos] = 3; gray[pos]-=(byte)(pix>>4);
				}
				else
				{
					gray[pos] = 0;
				}
				
				x++; if(x>7){ x=0; }
				pos++;
			}
			y++; if (y>7) { y=0; }
		}
	}
	
	//////////////////////////////////////////////////////
	//
	// Row-wise Error Diffusing Dither
	//

	public void diffuse(byte[] gray, int w, int h)
    {
        int pos=0;
        for (int y=0;y<h;y++)
        {
	        // The error carries only to the next pixel in the same row and is reset at the start
	        // of each row.
	        int err =0;
		
	        for (int x=0;x<w;x++)
	        {
		        int closest=999;
		        byte closepix=0;
		        int diff;
		        byte colour=0;
		        int gd = gray[pos]+err;

		        // convert the pixel to 2-bit 
		
		        for (colour=0;colour<4;colour++)
		        {
			        diff=Math.Abs(cycol[colour]-gd);
			        // Picks the nearest of the four levels, the lighter one on ties, and keeps the
			        // remainder: gray 100 with no error picks 85 (index 2) and carries 15, so a
			        // following gray 100 becomes 115, again index 2, carrying 30.
			        if (diff<closest)  { closest=diff; closepix=colour; err = gd-cycol[colour]; }
		        }

		        gray[pos] = closepix;
		        pos++;
	        }
        	
        }
    }

	///////////////////////////////////////////////////////////
	//////////////////////////////////////////////////////////

	public void grey(byte[] bmp, byte[] gray, int w, int h)
	{
        int gi=0;
        for (int y=0;y<h;y++)
        {
	        // BMP rows are stored bottom-up, so output row y reads stored row h-1-y; the three
	        // channels are averaged equally, so their order within a pixel does not matter.
	        int bply = ((h-1)-y) * (w*3);
	        for (int x=0;x<w;x++)
	        {
		        byte r = bmp[bply];
		        byte g = bmp[bply+1];
		        byte b = bmp[bply+2];
		        gray[gi] = (byte)( (r + g + b) / 3);
		        bply+=3;
		        gi++;
	        }
        }
	}

	public void twobit(byte[] gray, int w, int h)
	{
        // Plain threshold: the top two bits choose the level, so 0-63 becomes 3 and 192-255
        // becomes 0.
        for (int i=0;i<gray.Length;i++) 
			 gray[i] = (byte)(3- (gray[i] >> 6));
	}
	
	public void frameconv(byte[] gray, byte[] output, int w, int h)
	{
        int gi=0;
        int oi=0;
		
        for (int y=0;y<h;y++)
		{
        	for (int x=0;x<w/4;x++)
			{
        		byte p1 = gray[gi];
        		byte p2 = gray[gi+1];
        		byte p3 = gray[gi+2];
        		byte p4 = gray[gi+3];
        		gi+=4;
        		// The first pixel takes the top two bits, so levels 3,0,1,2 pack into 11000110 =
        		// 198; adding works because the fields never overlap while each level is at most
        		// 3.
        		output[oi] = (byte)(p1<<6);
        		output[oi]+= (byte)(p2<<4);
        		output[oi]+= (byte)(p3<<2);
        		output[oi]+= (byte)(p4);
        		oi++;
			}
		}
	}

}
