/*
 * Stand-in for the two user32.dll calls the components make: RegisterDeviceNotification and
 * UnregisterDeviceNotification. Windows' device notifications don't exist here, so this only
 * remembers which windows asked for them; the PIEHid32Net stand-in reads that list through
 * RegisteredWindows and sends those windows WM_DEVICECHANGE when a stand-in unit is plugged.
 * Built into libuser32.so, which Mono loads for DllImport("user32.dll").
 */
#include <stdint.h>

#define MAX_WINDOWS 256

static void *windows[MAX_WINDOWS];

void *RegisterDeviceNotification(void *hwnd, void *filter, unsigned int flags)
{
	for (int i = 0; i < MAX_WINDOWS; i++)
	{
		if (windows[i] == 0)
		{
			windows[i] = hwnd;
			return (void *)(intptr_t)(i + 1);
		}
	}
	return 0;
}

int UnregisterDeviceNotification(void *handle)
{
	intptr_t i = (intptr_t)handle - 1;
	if (i < 0 || i >= MAX_WINDOWS || windows[i] == 0)
	{
		return 0;
	}
	windows[i] = 0;
	return 1;
}

/* Copies up to max registered windows into list, each window once, and returns how many. */
int RegisteredWindows(void **list, int max)
{
	int n = 0;
	for (int i = 0; i < MAX_WINDOWS && n < max; i++)
	{
		int listed = windows[i] == 0;
		for (int j = 0; j < n && !listed; j++)
		{
			listed = list[j] == windows[i];
		}
		if (!listed)
		{
			list[n++] = windows[i];
		}
	}
	return n;
}
