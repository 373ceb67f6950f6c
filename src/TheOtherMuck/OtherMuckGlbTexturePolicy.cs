/*
 * Copies one slice out of a binary blob. It returns null for null input, a negative offset, a
 * non-positive length or a slice that runs past the end.
 */
using System;
namespace TheOtherMuck
{
    public static class OtherMuckGlbTexturePolicy
    {
        public static byte[] ExtractBufferView(byte[] binary,int byteOffset,int byteLength)
        {
            if(binary==null||byteOffset<0||byteLength<=0||byteOffset>binary.Length-byteLength)return null;
            byte[]image=new byte[byteLength];Buffer.BlockCopy(binary,byteOffset,image,0,byteLength);return image;
        }
    }
}
