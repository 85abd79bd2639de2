/*
 * Stand-in for the CH341A adapter's driver library (CH341DLL) and the hardware behind it.
 * Built with gcc into libCH341DLL.so, which Mono loads for [DllImport("CH341DLL")].
 * Only the functions that CH341Interface calls are here. Settings, read at call time:
 *   CH341_STUB_PLUG     file whose existence means the adapter is plugged in (unset: always)
 *   CH341_STUB_VERSION  chip version in hex (default 30)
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
