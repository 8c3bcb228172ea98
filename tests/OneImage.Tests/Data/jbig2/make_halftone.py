import struct, sys
exec(open(__file__.replace("make_halftone", "make_generic")).read().split("def seg(")[0])   # MQ and generic context helpers
def gen_bitmap(mq, bm, w, h, at=((3,-1),(-3,-1),(2,-2),(-2,-2))):
    g=lambda x,y: bm[y][x] if 0<=x<w and 0<=y<h else 0
    for y in range(h):
        for x in range(w):
            c=(g(x-1,y)|g(x-2,y)<<1|g(x-3,y)<<2|g(x-4,y)<<3|g(x+at[0][0],y+at[0][1])<<4|g(x+2,y-1)<<5|g(x+1,y-1)<<6|g(x,y-1)<<7|g(x-1,y-1)<<8|g(x-2,y-1)<<9
               |g(x+at[1][0],y+at[1][1])<<10|g(x+at[2][0],y+at[2][1])<<11|g(x+1,y-2)<<12|g(x,y-2)<<13|g(x-1,y-2)<<14|g(x+at[3][0],y+at[3][1])<<15)
            mq.encode(c,bm[y][x])
def rows(*r): return [[1 if ch=='#' else 0 for ch in s] for s in r]
# four 4x4 patterns (GRAYMAX 3): blank, a bar on the top row, an L, full
P=[rows("....","....","....","...."),rows("###.","....","....","...."),rows("#...","#...","##..","...."),rows("####","####","####","####")]
PW,PH=4,4
coll=[sum((p[y] for p in P),[]) for y in range(PH)]   # collective bitmap, patterns side by side
mq=MQ(); gen_bitmap(mq,coll,PW*len(P),PH,at=((-PW,0),(-3,-1),(2,-2),(-2,-2)))
pd=bytes([0,PW,PH])+struct.pack(">I",len(P)-1)+mq.flush()   # arithmetic, template 0
# halftone: 4x3 grid of gray values, origin 0, step vector (4,0) pixels, no skip, OR, default 0
G=[[0,1,2,3],[3,2,1,0],[1,3,0,2]]
GW,GH=len(G[0]),len(G)
W,H=GW*PW,GH*PH
mq=MQ()
for j in (1,0):   # HBPP 2, Gray-coded planes, most significant first, one coder throughout
    gen_bitmap(mq,[[((v^(v>>1))>>j)&1 for v in r] for r in G],GW,GH)
ht=struct.pack(">IIIIB",W,H,0,0,0)+bytes([0])+struct.pack(">IIiiHH",GW,GH,0,0,PW*256,0)+mq.flush()
page=[[P[G[y//PH][x//PW]][y%PH][x%PW] for x in range(W)] for y in range(H)]
def seg(num,typ,data,refs=(),page=1):
    return struct.pack(">IBB",num,typ,len(refs)<<5)+bytes(refs)+bytes([page])+struct.pack(">I",len(data))+data
f=b"\x97JB2\r\n\x1a\n"+bytes([1])+struct.pack(">I",1)
f+=seg(0,48,struct.pack(">IIIIBH",W,H,0,0,0,0))+seg(1,16,pd)+seg(2,22,ht,refs=(1,))+seg(3,49,b"")+seg(4,51,b"",page=0)
open(sys.argv[1],"wb").write(f)
open(sys.argv[1]+".pbm","w").write(f"P1\n{W} {H}\n"+"\n".join(" ".join(map(str,r)) for r in page)+"\n")
print(len(f),"bytes"); print("\n".join("".join(".#"[v] for v in r) for r in page))
