/*
 * Converts a 24-bit BMP file into a CVI file that holds a 2-bit-per-pixel greyscale image. Main
 * reads the BMP headers and pixel data. It then has Utils average the pixels to grey, reduce them
 * to four levels and pack four pixels per byte. The most common packed byte fills a reference
 * frame in Cv1, and the RLE and both delta encodings are sized against that frame. The smallest
 * encoding is written after a 20-byte header, or the raw packed frame is written if no encoding is
 * smaller than it.
 */
using System;
using System.IO;


class Bmp2cvi
   {
   /// <summary>
   /// Filled from the BMP info header; depth takes only the low byte of the two-byte bit-count
   /// field at offset 14.
   /// </summary>
   public struct Mybmpinfo 
      {
      public int width;
      public int height;
      public short depth;
      }

   /*
   * Find the most poular colour entry of the array supplied
   ***/
   private static byte popular(byte[] pix)
      {
      // Counts how often each of the 256 byte values occurs; the strict comparison below keeps the
      // lowest value on ties, so for 01 02 02 01 the result is 01, and an empty array gives 0.
      int[] popularity = new int[256];
      foreach (byte p in pix)
         popularity[p]++; 
	    int maxcol = popularity[0];
	    int maxind=0;
	    for (int j=1;j<popularity.Length;j++)
         if (popularity[j] > maxcol)
            { maxcol=popularity[j]; maxind=j; }
	    return (byte)maxind;
      }

   /*
   * Byte swap to calculate bitmap width and height
   ***/
   private static int swp(byte b0,byte b1,byte b2,byte b3)
      {
	   // Combines four bytes in little-endian order, as BMP stores them: 40 01 00 00 gives 0x140 =
	   // 320.
	   return b0+(b1<<8)+(b2<<16)+(b3<<24);
      }

   private static int byte_swap(byte b0,byte b1)
      {
	   // Two-byte little-endian form of swp: 40 01 gives 320.
	   return b0+(b1<<8);
      }


   static void Main(string[] args)
      {
      string filename = "";
      int ditherMethod = 0;
      
      Console.WriteLine("Bmp2Cvi v2.5 C# (22/05/23) by example-dev (http://example-dev.example)");
      Console.WriteLine("------------------------------------------------------");

      if (args.Length > 0)
         {
         // Arguments are taken in order, so a later option overrides an earlier one and the last
         // non-option argument becomes the file name; other arguments starting with '-' are
         // ignored.
         foreach (String s in args)
            {
            if (s[0] == '-')
               {
               if (s == "-ordered") ditherMethod = 0;
               if (s == "-diffuse") ditherMethod = 1;
               if (s == "-nodither") ditherMethod = 2;
               }
            else
               {
               filename = s;
               } 
            }
         }
      else
         {
         System.Console.WriteLine("Usage: bmp2cvi [option] myfile.bmp");
         System.Console.WriteLine("Options: -nodither , -ordered (default), -diffuse");
         return;
         }

      // Conversion starts here..

      if (File.Exists(filename))
         {
         try {
             // read first 14 bytes of bitmap header
             byte[] head = new byte[14]; 
             byte[] info = new byte[40]; 

             
             using Stream f = File.OpenRead(filename);
             // The 14-byte file header is followed by the info header, of which the first 40
             // bytes are read; pixel data is read from the offset at byte 10 of the file header.
             f.Read(head,0,head.Length);	    
             f.Read(info,0,info.Length);

             Mybmpinfo bmp;

	          // Width and height sit at offsets 4 and 8 of the info header.
	          bmp.width = swp(info[4],info[5],info[6],info[7]); 
	          bmp.height = swp(info[8],info[9],info[10],info[11]); 
	          bmp.depth = info[14];
         	
             Console.WriteLine("{0} : {1} x {2} x {3}", filename, bmp.width, bmp.height, bmp.depth);
		     
		    if (head[0] != 'B' || head[1] != 'M')
		    	{
		    	Console.WriteLine("This file does not look like a bitmap image...");
		    	return;
		    	}
	        
	        // At 3 bytes per pixel, a width divisible by 4 makes each row a multiple of 4 bytes,
	        // so BMP rows carry no padding and the pixel array can be read as width*height*3
	        // contiguous bytes; frameconv also needs whole groups of four pixels per row.
	        if ((bmp.width % 4) != 0)
				    {
				    Console.WriteLine("The width should be divisible by 4)");
				    return;
				    }
         	
		      if (bmp.depth != 24)
		    	{
		    	Console.WriteLine("Images should be 24bit colour.");
		    	return;
		    	}
		    

			   byte[] bmpdata = new byte[bmp.width * bmp.height * 3];
		      byte[] greydata = new byte[bmp.width * bmp.height];

		    
			   // Bytes 10-13 of the file header give the offset of the pixel array, which may lie
			   // beyond the 54 header bytes read so far.
			   f.Seek(swp(head[10],head[11],head[12],head[13]), SeekOrigin.Begin);
			   f.Read(bmpdata,0,bmpdata.Length); 	
			
		    f.Close();
		    
		    Utils u = new Utils();
          
		    //Convert to greyscale


		    // Dither the image

		    u.grey(bmpdata,greydata,bmp.width,bmp.height);
		   
		    // Each method leaves one value 0-3 per pixel in greydata, with 0 the lightest level
		    // and 3 the darkest.
		    switch (ditherMethod)
		    	{
		    	case 0: Console.WriteLine("Method: Ordered dithering");
		    	u.ordered(greydata,bmp.width,bmp.height); break;
		    	case 1: Console.WriteLine("Method: Diffusing");
		    	u.diffuse(greydata,bmp.width,bmp.height);
		    	break;
		    	case 2: Console.WriteLine("Method: No Dither");
		    	u.twobit(greydata,bmp.width,bmp.height); break;
		    	default: Console.WriteLine("Method: Ordered dithering");
		    	u.ordered(greydata,bmp.width,bmp.height); break;
		    	}
		    // now quarter the file size (2 bits per pixel)
		    
		    int twobitsize = (bmp.width * bmp.height / 4);
		    // Four 2-bit pixels fit in a byte, so a 320x200 image packs into 16000 bytes.
		    byte[] framedata = new byte[twobitsize];
		
		    u.frameconv(greydata,framedata,bmp.width,bmp.height);
		    
		    // find most common byte in the file 
		    byte popularbyte = popular(framedata);

		    // now try to compress
		    
		    Console.WriteLine("Compression:");
		    	
		    // Filling the reference frame with the most common packed byte lets the delta encoders
		    // treat every byte equal to it as unchanged; the same byte is stored in the header.
		    Cv1 cv1 = new Cv1();
		    cv1.prev = new byte[twobitsize];
		    
		    for (int i=0;i<twobitsize;i++)
		    	cv1.prev[i] = popularbyte;
		    

		    // will not compress?

		    int compressmethod=1;
		    // Only the size methods run here and they leave prev untouched, so all three sizes are
		    // measured against the same reference frame before an encode call overwrites it.
		    int maybesize = cv1.encode_rle_size(framedata);
		   
		    int tsize=0;
		    
		   
		    tsize = cv1.encode_delta1_size(framedata);
		    // Strict comparisons keep the earlier method on ties, in the order RLE, delta 1, delta
		    // 2.
		    if (tsize < maybesize)
		    	{
				maybesize = tsize;
				compressmethod = 2;
		    	}
		    tsize = cv1.encode_delta2_size(framedata);
		    if (tsize < maybesize)
		    	{
				maybesize = tsize;
				compressmethod = 3;
		    	}
		    
		    
		    // If no encoding is smaller than the packed frame itself, the frame is stored raw as
		    // method 0.
		    if (maybesize >= twobitsize) 
		    	{
		    	maybesize = twobitsize;  
		    	compressmethod = 0;  
		    	}
		    
		    // The buffer is sized from the chosen size method, which counts the same bytes the
		    // matching encode method writes.
		    byte[] outdata = new byte[maybesize];
		    
	        switch (compressmethod)
		    	{
				case 0: 
				Console.WriteLine("+ Uncompressed Size: {0} bytes",maybesize); 
				cv1.encode_none(framedata,outdata); 
				break;
				case 1: 
				Console.WriteLine("+ RLE Size: {0} bytes",maybesize); 
				cv1.encode_rle(framedata,outdata); 
				break; //rle comp
				case 2: 
				Console.WriteLine("+ Delta 1 Size: {0} bytes",maybesize); 
				cv1.encode_delta1(framedata,outdata); 
				break; //delta one
				case 3: 
				Console.WriteLine("+ Delta 2 Size: {0} bytes",maybesize);
				cv1.encode_delta2(framedata,outdata);	 
				break; // delta two
				}
		    	
		     // write the CVI header

             byte[] cvihdr = new byte[20];
             // Header layout: a tag at bytes 0-3, width and height as big-endian 16-bit values at
             // 4-7, a second tag at 8-11, the method number big-endian at 12-13, the popular byte
             // at 14, zeros at 15-17 and the encoded length big-endian at 18-19; a width of 320
             // stores 01 40 at bytes 4-5.
             cvihdr[0] = (byte)('c');
             cvihdr[1] = (byte)('v');
             cvihdr[2] = (byte)('i');
             cvihdr[3] = (byte)('m');
             short w = (short)(bmp.width);
             short h = (short)(bmp.height);
             cvihdr[5] = (byte)(w & 0xFF);
             cvihdr[4] = (byte)((w & 0xFF00) >> 8);
             cvihdr[7] = (byte)(h & 0xFF);
             cvihdr[6] = (byte)((h & 0xFF00) >> 8);
		    
		      cvihdr[8] = (byte)'c';
		      cvihdr[9] = (byte)'v';
		      cvihdr[10] =(byte)'d';
		      cvihdr[11]=(byte)'1';
		    
		      cvihdr[13] = (byte)(compressmethod & 0xFF);
		      cvihdr[12] = (byte)((compressmethod & 0xFF00) >> 8);
		      cvihdr[14] = popularbyte; 
		      cvihdr[15] = 0;
		      cvihdr[16] = 0; 
		      cvihdr[17] = 0; 
		      cvihdr[19] = (byte)(maybesize & 0xFF);
		      cvihdr[18] = (byte)((maybesize & 0xFF00) >> 8); 

		      // The extension is appended to the full name, so pic.bmp becomes pic.bmp.cvi.
		      string newfile = filename + ".cvi";
		      Console.WriteLine("Saving as {0}...",newfile);
		    
              using (Stream sout = File.Create(newfile)) 
                 {
                 sout.Write(cvihdr, 0, cvihdr.Length);
                 sout.Write(outdata, 0, outdata.Length);
                 }

              Console.WriteLine("Finished.");
                    
         } catch(System.Exception e) {Console.WriteLine(e);}  
         }
      
      else
         {
         // Also reached when only options were given, since filename then stays empty.
         Console.WriteLine("Could not find the file [{0}]...",filename);
         }
      }
   }
