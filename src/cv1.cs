/// <summary>
/// Encodes a packed frame relative to a reference frame held in prev, which the caller must
/// allocate at least as long as the frame. Each encode method writes into a caller-supplied buffer,
/// returns its byte count and then copies the frame into prev, so the next call compares against
/// this frame. Each size method counts the same bytes without writing and leaves prev unchanged, so
/// the caller can size the buffer first. Data counts stay within 1-126, while unchanged spans are
/// written as the negated length, which lands at 129 or above.
/// </summary>
public class Cv1
{
	public byte[] prev;
	
	public void set_as_previous(byte[] pix)
	{
		for (int i=0;i < pix.Length;i++)
			prev[i] = pix[i];
	}
	
	
	/// <summary>
	/// Copies the frame unchanged; outdata must be at least as long as pix.
	/// </summary>
	public int encode_none(byte[] pix, byte[] outdata)
	{
	   for (int i=0;i<pix.Length;i++)
		outdata[i] = pix[i];
		
		set_as_previous(pix);

		return pix.Length;
	}

	/// <summary>
	/// Writes (length, value) pairs with lengths 1-126, so AA AA AA 55 becomes 03 AA 01 55.
	/// </summary>
	public int encode_rle(byte[] pix, byte[] outdata)
	{
		int pos=0;

        byte currentColour = pix[0];
		byte currentLength = 1;

		for (int i=1;i<pix.Length;i++) 
	    {
	    	if ((pix[i] == currentColour) && (currentLength<126)) currentLength++;
	    	else
	    	{
                outdata[pos] = currentLength;
			    outdata[pos+1] = currentColour;
		    
			    pos+=2;

			    currentColour = pix[i];
			    currentLength = 1;
	    	}
	    }

	    // The last run is still open when the loop ends and is flushed here.
	    if (currentLength!=0) 
		{
			outdata[pos] = currentLength;
			outdata[pos+1] = currentColour;

			pos+=2;
		}

		set_as_previous(pix);

		return pos;
	}

	/// <summary>
	/// Mirrors encode_rle, adding two bytes per run.
	/// </summary>
	public int encode_rle_size(byte[] pix)
	{
		int size=0;

        byte currentColour = pix[0];
		byte currentLength = 1;

		for (int i=1;i<pix.Length;i++) 
	    {
	    	if ((pix[i] == currentColour) && (currentLength<126)) currentLength++;
	    	else
	    	{
			    size+=2;

			    currentColour = pix[i];
			    currentLength = 1;
	    	}
	    }

	    if (currentLength!=0)
			size+=2;

		return size;
	}

	/// <summary>
	/// Each byte is treated either as unchanged from prev (marked -1) or as its own value; a run of
	/// unchanged bytes is written as one byte (byte)(0-n), and a run of one repeated new value as
	/// (n, value). Against a prev of all 00, the bytes 00 00 FF FF 00 become FE 02 FF FF.
	/// </summary>
	public int encode_delta1(byte[] pix, byte[] outdata)
	{
		int curr,lcolour;

		int pos=0;
		int plen=1;

	    lcolour = pix[0];
	    if (pix[0] == prev[0]) 
	    	lcolour = -1;

	    for (int i=1;i<pix.Length;i++) 
	    {
	        curr = pix[i];
	        if (pix[i] == prev[i]) 
	        	curr = -1;
	        
	        if ((curr==lcolour) && (plen<126)) plen++;
	        else
	        {
	            if (lcolour == -1) {
					outdata[pos++] = (byte)(0-plen);
				} else {
					outdata[pos++] = (byte)(plen);
					// pix[i-1] is the last byte of the run being closed and holds its repeated
					// value.
					outdata[pos++] = pix[i-1];
				}
			    plen = 1;
	        }
	        lcolour = curr;
	    }
	    if (plen != 0) {
			if (lcolour == -1) {
				outdata[pos++] = (byte)(0-plen);
			} else {
				outdata[pos++] = (byte)(plen);
				outdata[pos++] = pix[pix.Length-1];
			}
		}
		set_as_previous(pix);

		return pos;
	}

	/// <summary>
	/// Mirrors encode_delta1: one byte per unchanged run and two per run of a new value.
	/// </summary>
	public int encode_delta1_size(byte[] pix)
	{
		int size=0;
		int curr,lcolour;

		int plen=1;

	    lcolour = pix[0];
	    if (pix[0] == prev[0]) 
	    	lcolour = -1;

	    for (int i=1;i<pix.Length;i++) 
	    {
	        curr = pix[i];
	        if (pix[i] == prev[i]) 
	        	curr = -1;
	        
	        if ((curr==lcolour) && (plen<126)) plen++;
	        else
	        {
	            if (lcolour == -1) { size++; } 
	            	else 
	            			{ size+=2; }
			    plen = 1;
	        }
	        lcolour = curr;
	    }
	    if (plen != 0) {
			if (lcolour == -1) { size++; } 
	            	else 
	            			{ size+=2; }
		}
		return size;
	}

	/// <summary>
	/// Unchanged spans become one skip byte (byte)(0-n), split at 127; changed spans become a count
	/// of up to 126 followed by the raw bytes. Against a prev of all 00, the bytes 00 00 AB CD 00
	/// become FE 02 AB CD FF.
	/// </summary>
	public int encode_delta2(byte[] pix, byte[] outdata)
	{
		int pos = 0;
		int skipRun=0,pixelRun=0;

        for (int i=0;i<pix.Length;i++) 
        {
            if (pix[i] == prev[i])
            {
                // Reaching an unchanged byte closes the open literal span, whose bytes end just
                // before i.
                if (pixelRun>0) 
                {
                    outdata[pos++] = (byte)(pixelRun);
                    for (int pc=0;pc<pixelRun;pc++)
                        outdata[pos++] = pix[i-pixelRun+pc];
                    pixelRun=0;
                }
                skipRun++;
                if (skipRun > 126) {
                    outdata[pos++] = (byte)(0-skipRun);
                    skipRun=0;
                }
            }
            else
            {
                pixelRun++;
                if (skipRun > 0) {
                    outdata[pos++] = (byte)(0-skipRun);
					skipRun=0;
                }
				// Pixel i is already counted in pixelRun, hence the +1: the span covers i-125 to
				// i.
				if (pixelRun >= 126) {
				    outdata[pos++] = (byte)(pixelRun);
                    
				    for (int pc=0;pc<pixelRun;pc++)
                        outdata[pos++] = pix[i-pixelRun+pc+1];
                    
					pixelRun=0;
				}
            }
        }

        // Flushes whichever span is still open; at most one of the two counters can be non-zero
        // here.
        if (skipRun>0) {
            outdata[pos++] = (byte)(0-skipRun);
        }

		if (pixelRun > 0)
		{
            outdata[pos++] = (byte)(pixelRun);

			for (int pc=0;pc<pixelRun;pc++)
                outdata[pos++] =pix[pix.Length-pixelRun+pc];
		}

		set_as_previous(pix);

		return pos;
	}

	/// <summary>
	/// Mirrors encode_delta2: one byte per skip, and one count byte plus the span length per
	/// literal span.
	/// </summary>
	public int encode_delta2_size(byte[] pix)
	{
		int size=0;
		int skipRun=0,pixelRun=0;

        for (int i=0;i<pix.Length;i++) 
        {
            if (pix[i] == prev[i])
            {
                if (pixelRun>0) 
                {
					size+=1+pixelRun;
                    pixelRun=0;
                }
                skipRun++;
                if (skipRun > 126) {
                    size++;
                    skipRun=0;
                }
            }
            else
            {
                pixelRun++;
                if (skipRun > 0) {
                    size++;
					skipRun=0;
                }
				if (pixelRun >= 126) {
				    size+=1+pixelRun;
					pixelRun=0;
				}
            }
        }

        if (skipRun>0) size++;
		if (pixelRun > 0) size+=1+pixelRun;

		return size;
	}
}
