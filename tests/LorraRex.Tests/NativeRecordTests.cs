/*
 * Round-trips native record types through their converters over an in-memory BigEndianStream,
 * which checks the byte layout without loading the native library. Each test writes first, then
 * rewinds the MemoryStream to position 0 and reads.
 */
using WelsaLin;
using Xunit;

namespace LorraRex.Tests
{
    // The records cross to the native store as big-endian buffers; these run without the native library.
    public class NativeRecordTests
    {
        [Fact]
        public void ProfileStateResponse_lowers_and_lifts_back_equal()
        {
            var setting = new ProfileUserSetting(true, false, true, false, true, false, 30);
            var profile = new ProfileStateResponse(42, "user", "暱稱", "bio", "photo.png", "https://example.test", 0xFF00FFu,
                true, false, "a@b.test", "0912", "TW", "key", 1700000000000, "jwt", "custom", true, setting, false, 2);
            var memory = new MemoryStream();

            FfiConverterTypeProfileStateResponse.INSTANCE.Write(profile, new BigEndianStream(memory));
            memory.Position = 0;
            var back = FfiConverterTypeProfileStateResponse.INSTANCE.Read(new BigEndianStream(memory));

            Assert.Equal(profile, back);
            // AllocationSize must equal the bytes Write actually produced; a mismatch means the
            // buffer size reserved for the native side differs from the data written into it.
            Assert.Equal(FfiConverterTypeProfileStateResponse.INSTANCE.AllocationSize(profile), memory.Length);
        }

        [Fact]
        public void Value_keeps_its_variant_and_refuses_an_unknown_one()
        {
            var memory = new MemoryStream();
            var stream = new BigEndianStream(memory);
            Value[] values = { new Value.Null(), new Value.Integer(-5), new Value.Real(1.5), new Value.Text("hi") };
            foreach (var v in values) FfiConverterTypeValue.INSTANCE.Write(v, stream);
            // A raw int 9 is written where the next variant tag is read, and Read rejects a tag
            // that matches no Value case with InternalException.
            stream.WriteInt(9);
            memory.Position = 0;

            foreach (var v in values) Assert.Equal(v, FfiConverterTypeValue.INSTANCE.Read(stream));
            Assert.Throws<InternalException>(() => FfiConverterTypeValue.INSTANCE.Read(stream));
        }
    }
}
