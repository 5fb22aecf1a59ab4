/*
 * Keeps values in memory in forms whose change can be detected, and seals byte arrays for storage.
 * RaidProtectedInt stores each int twice under two random per-instance keys, once inverted, plus a
 * 64-bit tag. Its getter cross-checks the copies, calls Report on any mismatch, and returns
 * whichever copy still matches the tag, or 0. RaidProtectedFloat keeps float bits in a
 * RaidProtectedInt and rejects NaN and infinity. RaidVault derives separate AES and HMAC keys per
 * purpose from a 32-byte master, and builds envelopes of header, IV, CBC ciphertext and
 * HMAC-SHA256 tag.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Gluttony.Raid
{
    public static class RaidDataGuard
    {
        /// <summary>
        /// Once set, it stays true until Reset is called.
        /// </summary>
        public static bool Tampered{get;private set;}
        public static void Report()
        {
            // Only the first report in a debug build logs a stack trace.
            if(!Tampered&&Debug.isDebugBuild)Debug.LogError("DATA_GUARD_REPORT "+Environment.StackTrace);
            Tampered=true;
        }
        public static void Reset(){Tampered=false;}
        private static readonly RandomNumberGenerator random=
            RandomNumberGenerator.Create();
        public static int RandomInt()
        {
            byte[] bytes=new byte[4];
            // The generator is shared by all instances, so access is locked; results span the full
            // int range, negatives included.
            lock(random)random.GetBytes(bytes);
            return BitConverter.ToInt32(bytes,0);
        }
    }
    public sealed class RaidProtectedInt
    {
        /// <summary>
        /// Random keys per instance make the same value encode differently in each object.
        /// </summary>
        private readonly int keyA=RaidDataGuard.RandomInt();
        private readonly int keyB=RaidDataGuard.RandomInt();
        private int encodedA;
        private int encodedB;
        private ulong check;
        public RaidProtectedInt(int value=0){Value=value;}
        /// <summary>
        /// Puts the value in the low 32 bits and keyA in the high 32, XORs keyB into the low half,
        /// then mixes with two multiply-xorshift rounds and a final xorshift.
        /// </summary>
        private ulong Tag(int value)
        {
            ulong x=(uint)value|((ulong)(uint)keyA<<32);x^=(uint)keyB;
            x=(x^(x>>30))*0xbf58476d1ce4e5b9UL;
            x=(x^(x>>27))*0x94d049bb133111ebUL;
            return x^(x>>31);
        }
        public int Value
        {
            get
            {
                int normal=encodedA^keyA;
                int inverted=~(encodedB^keyB);
                // Both copies agree and match the tag: the normal case, with no report.
                if(normal==inverted&&Tag(normal)==check)return normal;
                RaidDataGuard.Report();
                // If only encodedA changed, normal is wrong but inverted still matches the tag and
                // is returned.
                if(Tag(inverted)==check)return inverted;
                // When neither copy matches the tag, the result is 0.
                return Tag(normal)==check?normal:0;
            }
            set
            {
                // encodedB stores the complement: a value of 5 stores ~5 = -6 before the XOR with
                // keyB.
                encodedA=value^keyA;encodedB=~value^keyB;
                check=Tag(value);
            }
        }
        public static implicit operator int(RaidProtectedInt value)
        {
            // A null reference converts to 0.
            return value?.Value??0;
        }
        public static implicit operator RaidProtectedInt(int value)
        {
            // Each conversion creates a new instance with fresh keys, so assigning an int replaces
            // the object rather than updating it.
            return new RaidProtectedInt(value);
        }
        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
    public sealed class RaidProtectedFloat
    {
        private readonly RaidProtectedInt bits=new RaidProtectedInt();
        public RaidProtectedFloat(float value=0){Value=value;}
        public float Value
        {
            get
            {
                // The stored bits are reinterpreted as a float, not converted; bits that decode to
                // NaN or infinity are reported and read as 0.
                float value=BitConverter.Int32BitsToSingle(bits.Value);
                if(float.IsNaN(value)||float.IsInfinity(value)){RaidDataGuard.Report();return 0;}
                return value;
            }
            set
            {
                // A NaN or infinite value is rejected and the previous value kept.
                if(float.IsNaN(value)||float.IsInfinity(value)){RaidDataGuard.Report();return;}
                bits.Value=BitConverter.SingleToInt32Bits(value);
            }
        }
        public static implicit operator float(RaidProtectedFloat value)
        {
            return value?.Value??0f;
        }
        public static implicit operator RaidProtectedFloat(float value)
        {
            return new RaidProtectedFloat(value);
        }
        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
    public sealed class RaidVault
    {
        private readonly byte[] master;
        public RaidVault(byte[] key)
        {
            // Requires exactly 32 bytes; the clone keeps later changes to the caller's array out
            // of the vault.
            if(key==null||key.Length!=32)throw new ArgumentException("Invalid key");
            master=(byte[])key.Clone();
        }
        /// <summary>
        /// HMAC-SHA256 of the purpose string under the master key gives 32 bytes; the "/aes" and
        /// "/mac" suffixes yield two different keys for the same purpose.
        /// </summary>
        private byte[] Key(string purpose)
        {
            using(HMACSHA256 h=new HMACSHA256(master))
                return h.ComputeHash(Encoding.UTF8.GetBytes(purpose));
        }
        public byte[] Seal(byte[] plain,string purpose)
        {
            using(Aes aes=Aes.Create())
            {
                aes.Key=Key(purpose+"/aes");aes.GenerateIV();
                aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;
                byte[] cipher;
                using(var t=aes.CreateEncryptor())cipher=t.TransformFinalBlock(plain,0,plain.Length);
                // Layout: bytes 0 to 3 are the magic and version, 4 to 19 the IV, then the
                // ciphertext, and finally a 32-byte tag over everything before it.
                byte[] body=new byte[20+cipher.Length];
                body[0]=(byte)'R';body[1]=(byte)'V';body[2]=(byte)'L';body[3]=1;
                Buffer.BlockCopy(aes.IV,0,body,4,16);Buffer.BlockCopy(cipher,0,body,20,cipher.Length);
                using(HMACSHA256 mac=new HMACSHA256(Key(purpose+"/mac")))
                {
                    byte[] tag=mac.ComputeHash(body);
                    byte[] envelope=new byte[body.Length+tag.Length];
                    Buffer.BlockCopy(body,0,envelope,0,body.Length);
                    Buffer.BlockCopy(tag,0,envelope,body.Length,tag.Length);
                    return envelope;
                }
            }
        }
        public byte[] Open(byte[] envelope,string purpose)
        {
            // 68 is the smallest valid size: 20 header bytes, one 16-byte block (PKCS7 always pads
            // to at least one), and 32 tag bytes; 16777216 bytes is the cap.
            if(envelope==null||envelope.Length<68||envelope.Length>16777216)
                throw new InvalidDataException("Invalid envelope");
            int bodyLength=envelope.Length-32;
            using(HMACSHA256 mac=new HMACSHA256(Key(purpose+"/mac")))
            {
                byte[] expected=mac.ComputeHash(envelope,0,bodyLength);
                // All 32 bytes are OR-ed together without an early exit, so the check takes the
                // same work wherever a byte differs.
                int diff=0;for(int i=0;i<32;i++)diff|=expected[i]^envelope[bodyLength+i];
                if(diff!=0)throw new InvalidDataException("Authentication failed");
            }
            // The header is only checked after the tag has been verified.
            if(envelope[0]!='R'||envelope[1]!='V'||envelope[2]!='L'||envelope[3]!=1)
                throw new InvalidDataException("Unsupported envelope");
            using(Aes aes=Aes.Create())
            {
                aes.Key=Key(purpose+"/aes");byte[] iv=new byte[16];
                Buffer.BlockCopy(envelope,4,iv,0,16);aes.IV=iv;aes.Mode=CipherMode.CBC;
                aes.Padding=PaddingMode.PKCS7;
                // Decrypts from offset 20 up to the tag; bad padding makes the decryptor throw.
                using(var t=aes.CreateDecryptor())return t.TransformFinalBlock(
                    envelope,20,bodyLength-20);
            }
        }
        public static void WriteAtomic(string path,byte[] data)
        {
            string temporary=path+".new";
            // Attempts 0 to 2 that throw IOException sleep 30, 60 and 90 ms and retry; a fourth
            // failure propagates to the caller.
            for(int attempt=0;;attempt++)
            {
                try
                {
                    File.WriteAllBytes(temporary,data);
                    // Replace is used when the target exists and Move otherwise, with no backup
                    // file kept.
                    if(File.Exists(path))File.Replace(temporary,path,null);
                    else File.Move(temporary,path);
                    return;
                }
                catch(IOException) when(attempt<3)
                {
                    Thread.Sleep(30*(attempt+1));
                }
            }
        }
    }
}
