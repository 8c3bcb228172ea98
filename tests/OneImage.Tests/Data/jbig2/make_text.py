import struct, sys
exec(open(__file__.replace("make_text", "make_generic")).read().split("def seg(")[0])   # MQ and generic context helpers
def enc_int(mq, ctxbase, v, oob=False):
    prev=[1]
    def bit(d):
        mq.encode((ctxbase, prev[0]), d)
        p=prev[0]; prev[0]=((p<<1)|d) if p<256 else ((((p<<1)|d)&511)|256)
    if oob:
        bit(1); bit(0); bit(0); bit(0); return
    s=1 if v<0 else 0; a=abs(v); bit(s)
    for nb,off,pre in ((2,0,[0]),(4,4,[1,0]),(6,20,[1,1,0]),(8,84,[1,1,1,0]),(12,340,[1,1,1,1,0]),(32,4436,[1,1,1,1,1])):
        if a-off < (1<<nb): break
    for b in pre: bit(b)
    for i in range(nb-1,-1,-1): bit(((a-off)>>i)&1)
def enc_iaid(mq, v, n):
    prev=1
    for i in range(n-1,-1,-1):
        d=(v>>i)&1; mq.encode(("IAID",prev),d); prev=(prev<<1)|d
def gen_bitmap(mq, bm, w, h, at=((3,-1),(-3,-1),(2,-2),(-2,-2))):
    g=lambda x,y: bm[y][x] if 0<=x<w and 0<=y<h else 0
    for y in range(h):
        for x in range(w):
            c=(g(x-1,y)|g(x-2,y)<<1|g(x-3,y)<<2|g(x-4,y)<<3|g(x+at[0][0],y+at[0][1])<<4|g(x+2,y-1)<<5|g(x+1,y-1)<<6|g(x,y-1)<<7|g(x-1,y-1)<<8|g(x-2,y-1)<<9
               |g(x+at[1][0],y+at[1][1])<<10|g(x+at[2][0],y+at[2][1])<<11|g(x+1,y-2)<<12|g(x,y-2)<<13|g(x-1,y-2)<<14|g(x+at[3][0],y+at[3][1])<<15)
            mq.encode(("GB",c),bm[y][x])
def rows(*r): return [[1 if ch=='#' else 0 for ch in s] for s in r]
# two symbols of one height class (5 rows): a 3-wide "T" and a 4-wide box
T=rows("###",".#.",".#.",".#.",".#.")
B=rows("####","#..#","#..#","#..#","####")
syms=[T,B]
mq=MQ()
enc_int(mq,"IADH",5)
enc_int(mq,"IADW",3); gen_bitmap(mq,T,3,5)
enc_int(mq,"IADW",1); gen_bitmap(mq,B,4,5)
enc_int(mq,"IADW",0,oob=True)
enc_int(mq,"IAEX",0); enc_int(mq,"IAEX",2)
sd=struct.pack(">H",0)+bytes([3,0xFF,0xFD,0xFF,2,0xFE,0xFE,0xFE])+struct.pack(">II",2,2)+mq.flush()
# text: page 20x12, two strips: y=1: T at x=1, B at x=6, T at x=12; y=7: B at x=3, T at x=15
W,H=20,12
inst=[(1,[(0,1),(1,6),(0,12)]),(7,[(1,3),(0,15)])]
mq=MQ()
enc_int(mq,"IADT",0)  # initial STRIPT = 0
stript=0; firsts=0
page=[[0]*W for _ in range(H)]
for t,items in inst:
    enc_int(mq,"IADT",t-stript); stript=t
    curs=None
    for k,(sid,x) in enumerate(items):
        if k==0: enc_int(mq,"IAFS",x-firsts); firsts=x
        else: enc_int(mq,"IADS",x-curs)
        enc_iaid(mq,sid,1)
        bm=syms[sid]; w=len(bm[0])
        for yy in range(5):
            for xx in range(w): page[t+yy][x+xx]|=bm[yy][xx]
        curs=x+w-1
    enc_int(mq,"IADS",0,oob=True)
flags=(1<<4)  # REFCORNER top-left, one strip, OR, no refinement, arithmetic
tr=struct.pack(">IIIIB",W,H,0,0,0)+struct.pack(">H",flags)+struct.pack(">I",5)+mq.flush()
def seg(num,typ,data,refs=(),page=1):
    return struct.pack(">IBB",num,typ,len(refs)<<5)+bytes(refs)+bytes([page])+struct.pack(">I",len(data))+data
f=b"\x97JB2\r\n\x1a\n"+bytes([1])+struct.pack(">I",1)
f+=seg(0,48,struct.pack(">IIIIBH",W,H,0,0,0,0))+seg(1,0,sd)+seg(2,6,tr,refs=(1,))+seg(3,49,b"")+seg(4,51,b"",page=0)
open(sys.argv[1],"wb").write(f)
open(sys.argv[1]+".pbm","w").write(f"P1\n{W} {H}\n"+"\n".join(" ".join(map(str,r)) for r in page)+"\n")
print(len(f),"bytes"); print("\n".join("".join(".#"[v] for v in r) for r in page))
