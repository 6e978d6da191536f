/* Stand-in for ntdll's Windows Notification Facility, not part of ProctorReady: only the quiet
   hours state (Do not disturb), answered from dnd.txt in the machine folder (see machine.h).
   Built as libntdll.so, which is how Mono finds ntdll.dll. */
#include "machine.h"
#include <stdlib.h>
#include <string.h>

#define STATUS_BUFFER_TOO_SMALL ((int32_t)0xC0000023)
#define STATUS_OBJECT_NAME_NOT_FOUND ((int32_t)0xC0000034)
#define WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED 0x0D83063EA3BF1C75ull

int32_t NtQueryWnfStateData(const uint64_t *state_name, const void *type_id, const void *scope,
                            uint32_t *change_stamp, void *buffer, uint32_t *buffer_size)
{
    table *t;
    int32_t on;
    (void)type_id;
    (void)scope;
    /* A machine without dnd.txt has never published the state. */
    if (*state_name != WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED || !(t = table_read("dnd.txt")))
        return STATUS_OBJECT_NAME_NOT_FOUND;
    on = t->count > 0 && yes(t->cell[0][0]);
    free(t);
    *change_stamp = 1;
    if (*buffer_size < sizeof on)
    {
        *buffer_size = sizeof on;
        return STATUS_BUFFER_TOO_SMALL;
    }
    memcpy(buffer, &on, sizeof on);
    *buffer_size = sizeof on;
    return 0;
}
