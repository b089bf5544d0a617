/* Stand-in for the Windows kernel32.dll calls ClientGuard makes: a Toolhelp process snapshot read
 * from /proc (process id, parent process id, executable name) and CloseHandle for it. Preloaded by
 * stubs/run, since Mono sends kernel32.dll to the process itself. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
  uint32_t Size, Usage, ProcessId;
  uintptr_t DefaultHeapId;
  uint32_t ModuleId, Threads, ParentProcessId;
  int32_t BasePriority;
  uint32_t Flags;
  uint16_t Executable[260];
} ProcessEntry;

typedef struct {
  size_t count, next;
  ProcessEntry entries[];
} Snapshot;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId) {
  DIR *proc = opendir("/proc");
  if (!proc) { return (void *)-1; }
  size_t capacity = 64;
  Snapshot *snapshot = calloc(1, sizeof(Snapshot) + capacity * sizeof(ProcessEntry));
  struct dirent *item;
  while ((item = readdir(proc))) {
    if (!isdigit((unsigned char)item->d_name[0])) { continue; }
    char path[64], line[512];
    snprintf(path, sizeof path, "/proc/%s/stat", item->d_name);
    FILE *stat = fopen(path, "r");
    if (!stat) { continue; }
    size_t length = fread(line, 1, sizeof line - 1, stat);
    fclose(stat);
    line[length] = 0;
    /* "pid (name) state ppid ...": the name may hold spaces and parentheses, so it ends at the last ')'. */
    char *open = strchr(line, '('), *close = strrchr(line, ')');
    unsigned parent;
    if (!open || !close || sscanf(close + 1, " %*c %u", &parent) != 1) { continue; }
    if (snapshot->count == capacity) {
      capacity *= 2;
      snapshot = realloc(snapshot, sizeof(Snapshot) + capacity * sizeof(ProcessEntry));
    }
    ProcessEntry *entry = &snapshot->entries[snapshot->count++];
    memset(entry, 0, sizeof *entry);
    entry->ProcessId = (uint32_t)atoi(line);
    entry->ParentProcessId = parent;
    for (int i = 0; open + 1 + i < close && i < 259; i++) { entry->Executable[i] = (unsigned char)open[1 + i]; }
  }
  closedir(proc);
  return snapshot;
}

static int Walk(Snapshot *snapshot, ProcessEntry *entry) {
  if (entry->Size != sizeof(ProcessEntry) || snapshot->next >= snapshot->count) { return 0; }
  *entry = snapshot->entries[snapshot->next++];
  entry->Size = sizeof(ProcessEntry);
  return 1;
}

int Process32FirstW(Snapshot *snapshot, ProcessEntry *entry) {
  snapshot->next = 0;
  return Walk(snapshot, entry);
}

int Process32NextW(Snapshot *snapshot, ProcessEntry *entry) { return Walk(snapshot, entry); }

int CloseHandle(Snapshot *snapshot) {
  free(snapshot);
  return 1;
}
