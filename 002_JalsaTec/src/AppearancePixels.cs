/*
 * Crops a rectangle of a texture into a new 80×80 texture and recolours it: Copy renders the crop
 * on the GPU, reads it back and runs each pixel through Tint.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
namespace JalsaTec {
// Appearance-only crop helpers.  They never alter proto ids, tabs, recipes or save layouts.
internal static class AppearancePixels {
    internal static Texture2D Copy(Texture source,Rect rect,Color tint) {
        RenderTexture previous=RenderTexture.active;RenderTexture temp=RenderTexture.GetTemporary(80,80,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);Texture2D result=null;
        try{
            // Scale and offset are the rect's size and origin as fractions of the source, so only
            // that region is stretched over the 80×80 target.
            Graphics.Blit(source,temp,new Vector2(rect.width/source.width,rect.height/source.height),new Vector2(rect.x/source.width,rect.y/source.height));
            RenderTexture.active=temp;result=new Texture2D(80,80,TextureFormat.ARGB32,false);result.ReadPixels(new Rect(0,0,80,80),0,0);
            Color32[] pixels=result.GetPixels32();
            for(int i=0;i<pixels.Length;i++)pixels[i]=Tint(pixels[i],tint);
            result.SetPixels32(pixels);result.Apply(false,false);result.filterMode=FilterMode.Bilinear;result.wrapMode=TextureWrapMode.Clamp;
            return result;
        }catch{
            if(result!=null)UnityEngine.Object.Destroy(result);throw;
        }finally{
            RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temp);
        }
    }
    internal static Color32 Tint(Color32 pixel,Color tint) {
        // The brightest channel scales the tint, and alpha is copied byte for byte. Example:
        // (200,100,50) with tint (1,0.5,0) gives (200,100,0).
        float luminance=Math.Max(pixel.r,Math.Max(pixel.g,pixel.b))/255f;
        Color32 result=new Color(luminance*tint.r,luminance*tint.g,luminance*tint.b,pixel.a/255f);result.a=pixel.a;
        return result;
    }
}
}
