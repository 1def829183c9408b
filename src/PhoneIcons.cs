/*
 * Draws 64×64 app icons as white shapes on a transparent background by testing each pixel against
 * a shape picked by key. Most shapes are unions of thick segments tested with Line, and a few
 * rings and discs use the pixel's distance r from the centre. Any unknown key yields a fully
 * transparent sprite. Each call builds a new texture and sprite.
 */
using UnityEngine;

namespace BravoLia.Telephone;

public static class PhoneIcons
{
    /// <summary>
    /// Projects the point onto segment AB with t clamped to 0..1, which gives rounded ends, then
    /// compares squared distances, so w is half the stroke width. For example, point (10,3) against
    /// (0,0)-(20,0) gives t=0.5 and distance 3, which is above 2.8, so the pixel stays off.
    /// </summary>
    private static bool Line(float x,float y,float ax,float ay,float bx,float by,float w=2.8f){float vx=bx-ax,vy=by-ay,t=Mathf.Clamp01(((x-ax)*vx+(y-ay)*vy)/(vx*vx+vy*vy));float dx=x-(ax+t*vx),dy=y-(ay+t*vy);return dx*dx+dy*dy<w*w;}
    public static Sprite Create(string key)
    {
        var image=new Texture2D(64,64,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
        for(int y=0;y<64;y++)for(int x=0;x<64;x++)
        {
            // Unity textures count y from the bottom row, so larger Y values are higher in the
            // icon.
            float X=x,Y=y; float r=Mathf.Sqrt((X-32)*(X-32)+(Y-32)*(Y-32)); bool on=false;
            switch(key){
            case"windy":on=Line(X,Y,8,39,44,39)||Line(X,Y,44,39,51,45)||Line(X,Y,51,45,48,53)||Line(X,Y,48,53,40,53)||Line(X,Y,8,27,51,27)||Line(X,Y,51,27,56,34)||Line(X,Y,56,34,51,39)||Line(X,Y,8,16,34,16)||Line(X,Y,34,16,41,9)||Line(X,Y,41,9,34,5);break;
            // The lens is a ring of pixels within 2.5 of radius 10 around (32,30).
            case"camera":on=Line(X,Y,10,16,54,16)||Line(X,Y,54,16,54,45)||Line(X,Y,54,45,10,45)||Line(X,Y,10,45,10,16)||Line(X,Y,23,45,27,52)||Line(X,Y,27,52,39,52)||Line(X,Y,39,52,43,45)||Mathf.Abs(Mathf.Sqrt((X-32)*(X-32)+(Y-30)*(Y-30))-10)<2.5f;break;
            case"gallery":on=Line(X,Y,15,10,49,10)||Line(X,Y,49,10,49,43)||Line(X,Y,49,43,39,53)||Line(X,Y,39,53,15,53)||Line(X,Y,15,53,15,10)||Line(X,Y,39,53,39,43)||Line(X,Y,39,43,49,43)||Line(X,Y,23,21,41,21)||Line(X,Y,23,31,41,31);break;
            case"send":on=Line(X,Y,9,12,55,32)||Line(X,Y,55,32,9,52)||Line(X,Y,9,52,19,32)||Line(X,Y,19,32,9,12)||Line(X,Y,19,32,48,32);break;
            case"clip":on=Line(X,Y,22,18,43,39)||Line(X,Y,43,39,43,47)||Line(X,Y,43,47,35,51)||Line(X,Y,35,51,12,28)||Line(X,Y,12,28,12,18)||Line(X,Y,12,18,22,8)||Line(X,Y,22,8,31,8)||Line(X,Y,31,8,51,28)||Line(X,Y,22,18,26,14)||Line(X,Y,26,14,46,34);break;
            // The head is a disc of radius 9 (81 = 9²) at (32,43). The shoulders are part of a
            // disc of radius about 17.3 (√300) at (32,12), cut to the band between Y 12 and 29.
            case"contacts":on=(X-32)*(X-32)+(Y-43)*(Y-43)<81||(Y>12&&Y<29&&(X-32)*(X-32)+(Y-12)*(Y-12)<300);break;
            case"messages":on=Line(X,Y,12,45,52,45)||Line(X,Y,52,45,52,23)||Line(X,Y,52,23,27,23)||Line(X,Y,27,23,16,13)||Line(X,Y,16,13,16,23)||Line(X,Y,16,23,12,23)||Line(X,Y,12,23,12,45)||(Y>31&&Y<36&&(Mathf.Abs(X-23)<2||Mathf.Abs(X-32)<2||Mathf.Abs(X-41)<2));break;
            case"microphone":on=Line(X,Y,26,44,26,28)||Line(X,Y,26,44,38,44)||Line(X,Y,38,44,38,28)||Line(X,Y,38,28,26,28)||Line(X,Y,19,31,19,22)||Line(X,Y,19,22,32,17)||Line(X,Y,32,17,45,22)||Line(X,Y,45,22,45,31)||Line(X,Y,32,17,32,9)||Line(X,Y,23,9,41,9);break;
            case"speaker":on=Line(X,Y,12,23,23,23)||Line(X,Y,23,23,36,12)||Line(X,Y,36,12,36,52)||Line(X,Y,36,52,23,41)||Line(X,Y,23,41,12,41)||Line(X,Y,12,41,12,23)||Line(X,Y,43,23,49,32)||Line(X,Y,49,32,43,41)||Line(X,Y,48,15,58,32)||Line(X,Y,58,32,48,49);break;
            // Strokes here use width 5 instead of the 2.8 default, so the handset looks bolder.
            case"phone":on=Line(X,Y,18,48,14,39,5)||Line(X,Y,14,39,24,24,5)||Line(X,Y,24,24,39,14,5)||Line(X,Y,39,14,48,18,5)||Line(X,Y,18,48,25,42,5)||Line(X,Y,48,18,42,25,5);break;
            case"bank":on=Line(X,Y,10,41,32,54)||Line(X,Y,32,54,54,41)||Line(X,Y,12,39,52,39)||Line(X,Y,12,12,52,12)||Line(X,Y,18,18,18,33)||Line(X,Y,32,18,32,33)||Line(X,Y,46,18,46,33);break;
            // A dot of radius 5 sits under two arcs of radius 15 and 26, cut to Y above 24 so only
            // their upper halves show.
            case"nearby":on=r<5||(Mathf.Abs(r-15)<2.5f&&Y>24)||(Mathf.Abs(r-26)<2.5f&&Y>24)||Line(X,Y,23,10,32,21)||Line(X,Y,32,21,41,10);break;
            // Ring of radius 13, solid band from 22 to 28 and teeth from 25 to 32. |sin 4θ| peaks
            // eight times per turn, so the test above 0.7 yields eight teeth.
            case"settings":on=Mathf.Abs(r-13)<3||(r>22&&r<28)||(r>25&&r<32&&System.Math.Abs(System.Math.Sin(System.Math.Atan2(Y-32,X-32)*4))>.7);break;
            }
            image.SetPixel(x,y,new Color(1,1,1,on?1:0));
        }
        // Uploads the pixels without building mipmaps and leaves the texture readable.
        image.Apply(false,false);
        // The pivot is centred, and at 100 pixels per unit the sprite is 0.64 units wide.
        return Sprite.Create(image,new Rect(0,0,64,64),new Vector2(.5f,.5f),100f,0,SpriteMeshType.FullRect);
    }
}
