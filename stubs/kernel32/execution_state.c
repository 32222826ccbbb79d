/* Stand-in for kernel32's SetThreadExecutionState, which Mono on Linux lacks.
 * Loaded with LD_PRELOAD (Mono looks kernel32 imports up in its own process).
 * It keeps the thread's execution state for real, returns the previous one,
 * and tells each change on standard error. STUB_EXECUTION_STATE_FAIL=1 makes
 * every call fail (return 0), as Windows does when the state can't be set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ES_CONTINUOUS 0x80000000u

static uint32_t state = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    const char *fail = getenv("STUB_EXECUTION_STATE_FAIL");
    if (fail && strcmp(fail, "1") == 0) {
        fprintf(stderr, "SetThreadExecutionState(0x%08x): refused\n", flags);
        return 0;
    }
    uint32_t previous = state;
    if (flags & ES_CONTINUOUS)
        state = flags;
    fprintf(stderr, "SetThreadExecutionState(0x%08x): now 0x%08x, was 0x%08x\n", flags, state, previous);
    return previous;
}
