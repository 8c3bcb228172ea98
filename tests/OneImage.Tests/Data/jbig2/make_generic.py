import struct, sys
QE=[(0x5601,1,1,1),(0x3401,2,6,0),(0x1801,3,9,0),(0x0AC1,4,12,0),(0x0521,5,29,0),(0x0221,38,33,0),(0x5601,7,6,1),(0x5401,8,14,0),(0x4801,9,14,0),(0x3801,10,14,0),(0x3001,11,17,0),(0x2401,12,18,0),(0x1C01,13,20,0),(0x1601,29,21,0),(0x5601,15,14,1),(0x5401,16,14,0),(0x5101,17,15,0),(0x4801,18,16,0),(0x3801,19,17,0),(0x3401,20,18,0),(0x3001,21,19,0),(0x2801,22,19,0),(0x2401,23,20,0),(0x2201,24,21,0),(0x1C01,25,22,0),(0x1801,26,23,0),(0x1601,27,24,0),(0x1401,28,25,0),(0x1201,29,26,0),(0x1101,30,27,0),(0x0AC1,31,28,0),(0x09C1,32,29,0),(0x08A1,33,30,0),(0x0521,34,31,0),(0x0441,35,32,0),(0x02A1,36,33,0),(0x0221,37,34,0),(0x0141,38,35,0),(0x0111,39,36,0),(0x0085,40,37,0),(0x0049,41,38,0),(0x0025,42,39,0),(0x0015,43,40,0),(0x0009,44,41,0),(0x0005,45,42,0),(0x0001,45,43,0),(0x5601,46,46,0)]
class MQ:
    def __init__(s):
        s.A=0x8000; s.C=0; s.CT=12; s.out=[0]; s.I={}; s.M={}
    def byteout(s):
        if s.out[-1]==0xFF:
            s.out.append(s.C>>20); s.C&=0xFFFFF; s.CT=7
        elif s.C<0x8000000:
            s.out.append(s.C>>19); s.C&=0x7FFFF; s.CT=8
        else:
            s.out[-1]+=1
            if s.out[-1]==0xFF:
                s.C&=0x7FFFFFF; s.out.append(s.C>>20); s.C&=0xFFFFF; s.CT=7
            else:
                s.out.append(s.C>>19); s.C&=0x7FFFF; s.CT=8
    def renorm(s):
        while True:
            s.A<<=1; s.C<<=1; s.CT-=1
            if s.CT==0: s.byteout()
            if s.A&0x8000: break
    def encode(s,cx,d):
        i=s.I.get(cx,0); mps=s.M.get(cx,0); qe,nm,nl,sw=QE[i]
        s.A-=qe
        if d==mps:
            if (s.A&0x8000)==0:
                if s.A<qe: s.A=qe
                else: s.C+=qe
                s.I[cx]=nm; s.renorm()
            else: s.C+=qe
        else:
            if s.A<qe: s.C+=qe
            else: s.A=qe
            if sw: s.M[cx]=1-mps
            s.I[cx]=nl; s.renorm()
    def flush(s):
        t=s.C+s.A; s.C|=0xFFFF
        if s.C>=t: s.C-=0x8000
        s.C<<=s.CT; s.byteout(); s.C<<=s.CT; s.byteout()
        if s.out[-1]!=0xFF: s.out.append(0xFF)
        s.out.append(0xAC)
        return bytes(b & 0xFF for b in s.out[1:])
def generic(bm,w,h,at=((3,-1),(-3,-1),(2,-2),(-2,-2))):
    g=lambda x,y: bm[y][x] if 0<=x<w and 0<=y<h else 0
    mq=MQ()
    for y in range(h):
        for x in range(w):
            c=(g(x-1,y)|g(x-2,y)<<1|g(x-3,y)<<2|g(x-4,y)<<3|g(x+at[0][0],y+at[0][1])<<4|g(x+2,y-1)<<5|g(x+1,y-1)<<6|g(x,y-1)<<7|g(x-1,y-1)<<8|g(x-2,y-1)<<9
               |g(x+at[1][0],y+at[1][1])<<10|g(x+at[2][0],y+at[2][1])<<11|g(x+1,y-2)<<12|g(x,y-2)<<13|g(x-1,y-2)<<14|g(x+at[3][0],y+at[3][1])<<15)
            mq.encode(c,bm[y][x])
    return mq.flush()
def seg(num,typ,data,page=1):
    return struct.pack(">IBBB I",num,typ,0,page,len(data)).replace(b" ",b"")+data if False else struct.pack(">IBBBI",num,typ,0,page,len(data))+data
w,h=int(sys.argv[2]),int(sys.argv[3])
bm=[[1 if ((x-w//2)**2+(y-h//2)**2 < (min(w,h)//3)**2) ^ ((x//8+y//8)%2==0 and x<w//4) else 0 for x in range(w)] for y in range(h)]
data=generic(bm,w,h)
region=struct.pack(">IIIIB",w,h,0,0,0)+bytes([0])+bytes([3,0xFF,0xFD,0xFF,2,0xFE,0xFE,0xFE])+data
f=b"\x97JB2\r\n\x1a\n"+bytes([1])+struct.pack(">I",1)
f+=seg(0,48,struct.pack(">IIIIBH",w,h,0,0,0,0))+seg(1,38,region)+seg(2,49,b"")+seg(3,51,b"",0)
open(sys.argv[1],"wb").write(f)
open(sys.argv[1]+".pbm","w").write(f"P1\n{w} {h}\n"+"\n".join(" ".join(map(str,r)) for r in bm)+"\n")
print(len(f),"bytes")
