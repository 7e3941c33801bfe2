// Stand-in for the native nRF24 radio library that the MySensors driver wraps. There is no radio
// here: each call does nothing.
using System;

namespace MySensorsDriver
{
    public static class RF24_wrap
    {
        public static IntPtr new_RF24_2(int ce, int cs, int channel)
        {
            return IntPtr.Zero;
        }

        public static void RF24_begin(IntPtr radio)
        {
        }

        public static void delete_RF24(IntPtr radio)
        {
        }
    }
}
