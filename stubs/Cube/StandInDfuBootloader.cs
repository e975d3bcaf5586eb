// Stand-in for the wheel's STM32 system bootloader (a DfuSe device, USB 0483:DF11): the DFU 1.1
// state machine with ST's DfuSe commands over an in-memory flash, behind the updater's IDfuDevice.
using System;
using ObvaRo.HidLib.DFU;

namespace ObvaRo.Cube.StandIns
{
    internal sealed class StandInDfuBootloader : IDfuDevice
    {
        public const uint FlashBase = 0x08000000;
        // The poll timeout GETSTATUS asks for while a block is programmed or erased.
        private const int BusyMs = 1;

        private DfuState _state = DfuState.DFU_IDLE;
        private DfuStatus _status = DfuStatus.OK;
        private uint _addressPointer = FlashBase;
        private ushort _pendingBlock;
        private byte[] _pending;

        public StandInDfuBootloader(int flashSize = 64 * 1024, int transferSize = 1024)
        {
            Flash = new byte[flashSize];
            TransferSize = transferSize;
            Erase(0, flashSize);
        }

        public byte[] Flash { get; }
        public int TransferSize { get; }
        /// <summary>Set once the bootloader manifests after a leave request: the wheel restarts.</summary>
        public bool Manifested { get; private set; }
        /// <summary>A failing flash: each programmed block keeps one bit it was not given.</summary>
        public bool CorruptWrites { get; set; }

        public void ControlOut(DfuRequest request, ushort value, byte[] data)
        {
            switch (request)
            {
                case DfuRequest.DNLOAD when _state == DfuState.DFU_IDLE || _state == DfuState.DFU_DNLOAD_IDLE:
                    if (data.Length > 0)
                    {
                        _pendingBlock = value;
                        _pending = (byte[])data.Clone();
                        _state = DfuState.DFU_DNLOAD_SYNC;
                    }
                    else if (_state == DfuState.DFU_DNLOAD_IDLE)
                        _state = DfuState.DFU_MANIFEST_SYNC;
                    else
                        Fail(DfuStatus.ERR_NOTDONE);
                    break;
                case DfuRequest.CLRSTATUS when _state == DfuState.DFU_ERROR:
                case DfuRequest.ABORT:
                    _state = DfuState.DFU_IDLE;
                    _status = DfuStatus.OK;
                    break;
                default:
                    Fail(DfuStatus.ERR_STALLEDPKT);
                    break;
            }
        }

        public byte[] ControlIn(DfuRequest request, ushort value, int length)
        {
            switch (request)
            {
                case DfuRequest.GETSTATUS:
                    int pollMs = 0;
                    if (_state == DfuState.DFU_DNLOAD_SYNC)
                    {
                        Execute();
                        pollMs = BusyMs;
                    }
                    else if (_state == DfuState.DFU_DNBUSY)
                        _state = DfuState.DFU_DNLOAD_IDLE;
                    else if (_state == DfuState.DFU_MANIFEST_SYNC)
                    {
                        _state = DfuState.DFU_MANIFEST;
                        // The wheel restart is only this flag: the state stays DFU_MANIFEST and
                        // the object keeps answering, while the real bootloader starts the
                        // firmware and drops off the USB bus.
                        Manifested = true;
                    }
                    return new byte[] { (byte)_status, (byte)pollMs, 0, 0, (byte)_state, 0 };
                // Only blocks 2 and up can be read in this stub; block 0 or 1 stalls, whereas a
                // DfuSe bootloader answers an UPLOAD of block 0 with its list of supported
                // commands.
                case DfuRequest.UPLOAD when (_state == DfuState.DFU_IDLE || _state == DfuState.DFU_UPLOAD_IDLE) && value >= 2:
                    long offset = _addressPointer - FlashBase + (long)(value - 2) * TransferSize;
                    if (offset < 0 || offset + length > Flash.Length)
                    {
                        Fail(DfuStatus.ERR_ADDRESS);
                        return Array.Empty<byte>();
                    }
                    var data = new byte[length];
                    Array.Copy(Flash, offset, data, 0, length);
                    _state = DfuState.DFU_UPLOAD_IDLE;
                    return data;
                default:
                    Fail(DfuStatus.ERR_STALLEDPKT);
                    return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Carries out the pending DNLOAD: block 0 is a DfuSe command, blocks from 2 on are data at
        /// the address pointer plus (block - 2) transfer sizes.
        /// </summary>
        private void Execute()
        {
            _state = DfuState.DFU_DNBUSY;
            byte[] data = _pending;
            if (_pendingBlock == 0)
            {
                uint address = data.Length >= 5 ? BitConverter.ToUInt32(data, 1) : 0;
                if (data[0] == 0x41 && data.Length == 1)
                    Erase(0, Flash.Length);
                else if (data.Length != 5 || (data[0] != 0x21 && data[0] != 0x41) || !InFlash(address, 1))
                    Fail(DfuStatus.ERR_TARGET);
                else if (data[0] == 0x21)
                    _addressPointer = address;
                else
                    Erase((int)(address - FlashBase), Math.Min(TransferSize, (int)(FlashBase + Flash.Length - address)));
            }
            else if (_pendingBlock >= 2)
            {
                long address = _addressPointer + (long)(_pendingBlock - 2) * TransferSize;
                if (!InFlash(address, data.Length))
                {
                    Fail(DfuStatus.ERR_ADDRESS);
                    return;
                }
                // Programming only clears bits, so flash that wasn't erased keeps the old ones.
                for (int i = 0; i < data.Length; i++)
                    Flash[address - FlashBase + i] &= data[i];
                if (CorruptWrites)
                    Flash[address - FlashBase] ^= 0x01;
            }
            else
                Fail(DfuStatus.ERR_STALLEDPKT);
        }

        private bool InFlash(long address, int length) =>
            address >= FlashBase && address + length <= FlashBase + Flash.Length;

        private void Erase(int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
                Flash[i] = 0xFF;
        }

        private void Fail(DfuStatus status)
        {
            _status = status;
            _state = DfuState.DFU_ERROR;
        }

        public void Dispose() { }
    }
}
