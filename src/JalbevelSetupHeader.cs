/*
 * Holds a setup memory range whose size, end minus start, sizes the setup array; 0x1000 to 0x1008
 * gives 8.
 */
using System;

namespace Jalbevel_Setup_Data
{
    public class JalbevelSetupHeader
    {
        private UInt32 memoryStartAddress;
        private UInt32 memoryEndAddress;

        public JalbevelSetupHeader(UInt32 memStart, UInt32 memEnd)
        {
            this.memoryStartAddress = memStart;
            this.memoryEndAddress = memEnd;
        }

        public UInt32 GetSetupArraySize()
        {
            return this.memoryEndAddress - this.memoryStartAddress;
        }
    }
}
