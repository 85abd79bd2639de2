/*
 * Stand-in for the CH341A adapter's driver library (CH341DLL) and the hardware behind it.
 * Built with gcc into libCH341DLL.so, which Mono loads for [DllImport("CH341DLL")].
 * Only the functions that CH341Interface calls are here. Settings, read at call time:
 *   CH341_STUB_PLUG     file whose existence means the adapter is plugged in (unset: always)
 *   CH341_STUB_VERSION  chip version in hex (default 30)
 *   CH341_STUB_TARGET   simulated target chip: avr (default) or at89
 *   CH341_STUB_SIGNATURE its 3 signature bytes in hex (default 1E950F for avr, 1E5206 for at89)
 * The target answers the serial programming instructions from its state (flash, EEPROM, fuses,
 * lock), which lives as long as the process.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pthread.h>

typedef int (*NOTIFY_ROUTINE)(unsigned int iEventStatus);

static NOTIFY_ROUTINE pNotify = 0;
static int bWatching = 0;
static int bOpen = 0;

/* Recorded settings of the last calls */
static unsigned int uiExclusive, uiStreamMode, uiDirOut, uiDataOut, uiDelaymS;

static const char *Setting(const char *szName, const char *szDefault)
{
	const char *szValue = getenv(szName);
	return (szValue && *szValue) ? szValue : szDefault;
}

static int IsPlugged(void)
{
	const char *szPlug = getenv("CH341_STUB_PLUG");
	if (!szPlug || !*szPlug) return 1;
	return access(szPlug, F_OK) == 0;
}

/* Watches the plug file and reports arrival (3) and removal (0) */
static void *WatchPlug(void *arg)
{
	int bLast = IsPlugged();
	(void)arg;
	for (;;) {
		int bNow;
		usleep(100000);
		bNow = IsPlugged();
		if (bNow != bLast) {
			bLast = bNow;
			if (pNotify) pNotify(bNow ? 3 : 0);
		}
	}
	return 0;
}

unsigned int CH341SetDeviceNotify(unsigned int iIndex, const char *iDeviceID, NOTIFY_ROUTINE iNotifyRoutine)
{
	pthread_t tWatch;
	(void)iIndex; (void)iDeviceID;
	pNotify = iNotifyRoutine;
	if (!bWatching && pthread_create(&tWatch, 0, WatchPlug, 0) == 0) {
		pthread_detach(tWatch);
		bWatching = 1;
	}
	return 1;
}

intptr_t CH341OpenDevice(unsigned int iIndex)
{
	if (!IsPlugged()) return -1;
	bOpen = 1;
	return (intptr_t)iIndex + 1;
}

void CH341CloseDevice(unsigned int iIndex)
{
	(void)iIndex;
	bOpen = 0;
}

unsigned int CH341GetVerIC(unsigned int iIndex)
{
	(void)iIndex;
	return (unsigned int)strtoul(Setting("CH341_STUB_VERSION", "30"), 0, 16);
}

int CH341SetExclusive(unsigned int iIndex, unsigned int iExclusive)
{
	(void)iIndex;
	uiExclusive = iExclusive;
	return 1;
}

int CH341SetStream(unsigned int iIndex, unsigned int iMode)
{
	(void)iIndex;
	uiStreamMode = iMode;
	return 1;
}

int CH341Set_D5_D0(unsigned int iIndex, unsigned int iSetDirOut, unsigned int iSetDataOut)
{
	(void)iIndex;
	uiDirOut = iSetDirOut;
	uiDataOut = iSetDataOut;
	return 1;
}

int CH341SetDelaymS(unsigned int iIndex, unsigned int iDelay)
{
	(void)iIndex;
	uiDelaymS = iDelay;
	return 1;
}

/* ---------------- simulated target chip ---------------- */

#define FLASH_SIZE	0x20000
#define EEPROM_SIZE	0x1000

static unsigned char bFlash[FLASH_SIZE], bEeprom[EEPROM_SIZE], bPage[FLASH_SIZE];
static unsigned int uiPageWords = 0;
static unsigned char bFuseLow = 0x62, bFuseHigh = 0xD9, bFuseExt = 0xFF, bLock = 0xFF, bCalibration = 0xA5;
static unsigned char bLockAT89 = 0;	/* AT89 lock bits LB3..LB1 in bits 4..2, set when programmed */
static int bStateReady = 0;

static unsigned char bFrame[4];		/* bytes received in the current 4-byte frame */
static int iFrameBit = 0;		/* bit position in the frame, 0 to 31 */
static unsigned char bReplyByte = 0;	/* byte being shifted out on MISO */

static unsigned char bPins = 0;		/* outputs D5..D0 */
static unsigned char bDirs = 0;		/* directions D5..D0 */
static int bMiso = 0;			/* D7 */

static void InitState(void)
{
	if (bStateReady) return;
	memset(bFlash, 0xFF, sizeof(bFlash));
	memset(bEeprom, 0xFF, sizeof(bEeprom));
	memset(bPage, 0xFF, sizeof(bPage));
	bStateReady = 1;
}

static int IsAT89(void)
{
	return strcmp(Setting("CH341_STUB_TARGET", "avr"), "at89") == 0;
}

static unsigned char SignatureByte(unsigned int n)
{
	unsigned long ulSig = strtoul(Setting("CH341_STUB_SIGNATURE", IsAT89() ? "1E5206" : "1E950F"), 0, 16);
	if (n > 2) return 0xFF;
	return (unsigned char)(ulSig >> (8 * (2 - n)));
}

static void EraseChip(void)
{
	memset(bFlash, 0xFF, sizeof(bFlash));
	memset(bEeprom, 0xFF, sizeof(bEeprom));
	bLock = 0xFF;
	bLockAT89 = 0;
}

/* Reply byte n of the frame, from the bytes already received */
static unsigned char ReplyByte(int n)
{
	unsigned int uiAddr = ((unsigned int)bFrame[1] << 8) | bFrame[2];

	if (IsAT89()) {
		if (n < 3) return 0x00;
		switch (bFrame[0]) {
		case 0xAC: return bFrame[1] == 0x53 ? 0x69 : 0x00;
		case 0x28: return SignatureByte(bFrame[1]);
		case 0x20: return bFlash[uiAddr];
		case 0x24: return bLockAT89;
		}
		return 0x00;
	}
	if (n == 0) return 0x00;
	if (n < 3) return bFrame[n - 1];
	switch (bFrame[0]) {
	case 0x30: return SignatureByte(bFrame[2]);
	case 0x20: return bFlash[(uiAddr << 1) % FLASH_SIZE];
	case 0x28: return bFlash[((uiAddr << 1) + 1) % FLASH_SIZE];
	case 0xA0: return bEeprom[uiAddr % EEPROM_SIZE];
	case 0x50: return bFrame[1] == 0x08 ? bFuseExt : bFuseLow;
	case 0x58: return bFrame[1] == 0x08 ? bFuseHigh : bLock;
	case 0x38: return bCalibration;
	case 0xF0: return 0x00;	/* always ready */
	}
	return bFrame[2];
}

/* Carries out the frame once all four bytes are in */
static void ExecuteFrame(void)
{
	unsigned int uiAddr = ((unsigned int)bFrame[1] << 8) | bFrame[2];
	unsigned int i;

	if (IsAT89()) {
		if (bFrame[0] == 0x40) bFlash[uiAddr] = bFrame[3];
		if (bFrame[0] == 0xAC && bFrame[1] == 0x80) EraseChip();
		/* write lock bits: mode B1B2 of 1 to 3 programs lock bit 1 to 3 */
		if (bFrame[0] == 0xAC && (bFrame[1] & 0xE0) == 0xE0 && (bFrame[1] & 0x03)) bLockAT89 |= (unsigned char)(1 << ((bFrame[1] & 0x03) + 1));
		return;
	}
	switch (bFrame[0]) {
	case 0x40:
	case 0x48:
		bPage[((uiAddr << 1) + (bFrame[0] == 0x48)) % FLASH_SIZE] = bFrame[3];
		if (uiAddr + 1 > uiPageWords) uiPageWords = uiAddr + 1;
		break;
	case 0x4C:
		for (i = 0; i < uiPageWords; i++) {
			bFlash[((uiAddr + i) << 1) % FLASH_SIZE] = bPage[i << 1];
			bFlash[(((uiAddr + i) << 1) + 1) % FLASH_SIZE] = bPage[(i << 1) + 1];
		}
		memset(bPage, 0xFF, (size_t)uiPageWords << 1);
		uiPageWords = 0;
		break;
	case 0xC0:
		bEeprom[uiAddr % EEPROM_SIZE] = bFrame[3];
		break;
	case 0xAC:
		switch (bFrame[1]) {
		case 0x80: EraseChip(); break;
		case 0xA0: bFuseLow = bFrame[3]; break;
		case 0xA8: bFuseHigh = bFrame[3]; break;
		case 0xA4: bFuseExt = bFrame[3]; break;
		case 0xE0: bLock = bFrame[3]; break;
		}
		break;
	}
}

/* One rising edge of SCK: takes the MOSI bit, returns the reply bit for that position */
static int ClockBit(int bMosi)
{
	int n = iFrameBit >> 3, iShift = 7 - (iFrameBit & 7);

	InitState();
	if (iShift == 7) { bReplyByte = ReplyByte(n); bFrame[n] = 0; }
	if (bMosi) bFrame[n] |= (unsigned char)(1 << iShift);
	if (++iFrameBit == 32) { ExecuteFrame(); iFrameBit = 0; }
	return (bReplyByte >> iShift) & 1;
}

static void SetPins(unsigned char bValue)
{
	if ((bValue ^ bPins) & 0x01) iFrameBit = 0;			/* D0: reset line */
	if (!(bPins & 0x08) && (bValue & 0x08)) bMiso = ClockBit((bValue >> 5) & 1);	/* D3 SCK, D5 MOSI */
	bPins = bValue;
}

/* Runs a UIO command stream of 32-byte packets; returns the number of input samples */
static unsigned int RunStream(const unsigned char *pBuf, unsigned int uiLen, unsigned char *pSamples, unsigned int uiMax)
{
	unsigned int i = 0, uiEnd, n = 0;

	while (i < uiLen) {
		uiEnd = (i / 32 + 1) * 32;
		if (uiEnd > uiLen) uiEnd = uiLen;
		if (pBuf[i] == 0xAB) {
			for (i++; i < uiEnd && pBuf[i] != 0x20; i++) {
				unsigned char c = pBuf[i];
				if ((c & 0xC0) == 0x80) SetPins(c & 0x3F);
				else if ((c & 0xC0) == 0x40) bDirs = c & 0x3F;
				else if (c == 0x00 && n < uiMax) pSamples[n++] = (unsigned char)((bMiso << 7) | bPins);
				/* 0xC0|n: a wait of n microseconds, nothing to simulate */
			}
		}
		i = uiEnd;
	}
	return n;
}

int CH341WriteData(unsigned int iIndex, unsigned char *iBuffer, unsigned int *ioLength)
{
	(void)iIndex;
	if (!bOpen) return 0;
	RunStream(iBuffer, *ioLength, 0, 0);
	return 1;
}

int CH341WriteRead(unsigned int iIndex, unsigned int iWriteLength, unsigned char *iWriteBuffer, unsigned int iReadStep, unsigned int iReadTimes, unsigned int *oReadLength, unsigned char *oReadBuffer)
{
	unsigned int uiMax = iReadStep * iReadTimes;
	unsigned char *pSamples;
	(void)iIndex;
	if (!bOpen) return 0;
	/* the read buffer may be the write buffer: collect the samples apart first */
	pSamples = malloc(uiMax ? uiMax : 1);
	if (!pSamples) return 0;
	*oReadLength = RunStream(iWriteBuffer, iWriteLength, pSamples, uiMax);
	memcpy(oReadBuffer, pSamples, *oReadLength);
	free(pSamples);
	return 1;
}

int CH341StreamSPI4(unsigned int iIndex, unsigned int iChipSelect, unsigned int iLength, unsigned char *ioBuffer)
{
	unsigned int i;
	int iBit;
	(void)iIndex; (void)iChipSelect;
	if (!bOpen) return 0;
	for (i = 0; i < iLength; i++) {
		unsigned char bIn = 0;
		for (iBit = 7; iBit >= 0; iBit--)
			bIn |= (unsigned char)(ClockBit((ioBuffer[i] >> iBit) & 1) << iBit);
		ioBuffer[i] = bIn;
	}
	return 1;
}
