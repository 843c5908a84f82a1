/*
 * Reads an image's width and height from its PNG header or its JPEG start-of-frame segment without
 * decoding pixels, and throws unless both are found, neither exceeds 8192 and their product stays
 * within 16 megapixels.
 */
using System;

namespace Illusion
{
 public static class ImageSafety
 {
  static int U16(byte[] b,int p){return (b[p]<<8)|b[p+1];}
  static long U32(byte[] b,int p){return ((long)b[p]<<24)|((long)b[p+1]<<16)|((long)b[p+2]<<8)|b[p+3];}
  public static void Dimensions(byte[] b,out int width,out int height)
  {
   // These are long so the 32-bit PNG fields never turn negative, and the product is only computed
   // once both sides are known to be at most 8192.
   long w=0,h=0;
   // PNG
   if(b.Length>=33&&b[0]==137&&b[1]==80&&b[2]==78&&b[3]==71&&b[4]==13&&b[5]==10&&b[6]==26&&b[7]==10&&U32(b,8)==13&&b[12]==73&&b[13]==72&&b[14]==68&&b[15]==82){w=U32(b,16);h=U32(b,20);}
   // JPEG
   else if(b.Length>=4&&b[0]==255&&b[1]==216){int p=2;while(p+4<=b.Length){if(b[p++]!=255)throw new Exception("Invalid image header.");while(p<b.Length&&b[p]==255)p++;if(p>=b.Length)break;int m=b[p++];if(m==217||m==218)break;if(m==1||(m>=208&&m<=215))continue;if(p+2>b.Length)break;int len=U16(b,p);if(len<2||p+len>b.Length)break;if((m>=192&&m<=195)||(m>=197&&m<=199)||(m>=201&&m<=203)||(m>=205&&m<=207)){if(len<8)break;h=U16(b,p+3);w=U16(b,p+5);break;}p+=len;}}
   // Decoder memory is width*height*bytes-per-pixel; reject oversized images before decoding.
   if(w<=0||h<=0||w>8192||h>8192||w*h>16*1024*1024)throw new Exception("Use a PNG/JPEG with sides up to 8192 pixels and at most 16 megapixels.");
   width=(int)w;height=(int)h;
  }
 }
}
