/*
 * Stand-in for the Windows account and process APIs that Cyvoto calls (Netapi32.dll,
 * advapi32.dll, kernel32), for running its tests under Mono on Linux. Stubs/Cyvoto.dll.config
 * maps those imports to this library; it holds only the functions Cyvoto calls.
 *
 * The accounts are this machine's own: users from the passwd database, groups with their
 * members from the group database (as local groups); global groups start empty. Groups created
 * and members added or removed stay for the life of the process. The authority of every account
 * is the host name, and a null server name means this machine. The process snapshot reads /proc.
 *
 * Marshalling as Mono does it: CharSet.Auto strings arrive as UTF-8, LPWStr parameters and
 * struct fields as UTF-16, and the last error is errno.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <grp.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define NERR_Success 0
#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_NO_SUCH_ALIAS 1376
#define ERROR_MEMBER_IN_ALIAS 1378
#define ERROR_ALIAS_EXISTS 1379
#define ERROR_NONE_MAPPED 1332
#define ERROR_NO_SUCH_MEMBER 1387
#define RPC_S_SERVER_UNAVAILABLE 1722
#define NERR_GroupNotFound 2220
#define NERR_UserNotFound 2221
#define NERR_GroupExists 2223
#define NERR_UserInGroup 2236
#define NERR_InvalidComputer 2351

enum { SidTypeUser = 1, SidTypeGroup = 2, SidTypeAlias = 4 };

typedef uint16_t wchar;

/* ---- the accounts ---- */

typedef struct {
    char *name;
    char *comment;
    char *home;
    unsigned id;
} user_t;

typedef struct {
    char *name;
    char *comment;
    int global;
    unsigned id;
    char **members;
    int count;
} group_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int loaded;
static char host[256];
static user_t *users;
static int user_count;
static group_t *groups;
static int group_count;
static unsigned next_group_id = 0x10000000;

static char *copy(const char *s)
{
    return strdup(s ? s : "");
}

static group_t *add_group(const char *name, const char *comment, int global, unsigned id)
{
    groups = realloc(groups, (group_count + 1) * sizeof(group_t));
    group_t *g = &groups[group_count++];
    g->name = copy(name);
    g->comment = copy(comment);
    g->global = global;
    g->id = id;
    g->members = NULL;
    g->count = 0;
    return g;
}

static void add_member(group_t *g, const char *name)
{
    g->members = realloc(g->members, (g->count + 1) * sizeof(char *));
    g->members[g->count++] = copy(name);
}

/* Called with the lock held: reads the passwd and group databases once. */
static void load(void)
{
    if (loaded) {
        return;
    }
    loaded = 1;
    gethostname(host, sizeof(host) - 1);

    struct passwd *pw;
    setpwent();
    while ((pw = getpwent()) != NULL) {
        users = realloc(users, (user_count + 1) * sizeof(user_t));
        user_t *u = &users[user_count++];
        u->name = copy(pw->pw_name);
        /* The comment is the first field of the GECOS entry. */
        u->comment = copy(pw->pw_gecos);
        u->comment[strcspn(u->comment, ",")] = '\0';
        u->home = copy(pw->pw_dir);
        u->id = pw->pw_uid;
    }
    endpwent();

    struct group *gr;
    setgrent();
    while ((gr = getgrent()) != NULL) {
        group_t *g = add_group(gr->gr_name, "", 0, gr->gr_gid);
        for (char **m = gr->gr_mem; *m != NULL; m++) {
            add_member(g, *m);
        }
    }
    endgrent();
}

/* "HOST\name" names the account name of this machine; any other authority stays in the name. */
static const char *strip_host(const char *name)
{
    const char *slash = strchr(name, '\\');
    if (slash != NULL && (size_t)(slash - name) == strlen(host) && strncasecmp(name, host, slash - name) == 0) {
        return slash + 1;
    }
    return name;
}

static user_t *find_user(const char *name)
{
    name = strip_host(name);
    for (int i = 0; i < user_count; i++) {
        if (strcasecmp(users[i].name, name) == 0) {
            return &users[i];
        }
    }
    return NULL;
}

static group_t *find_group(const char *name, int global)
{
    name = strip_host(name);
    for (int i = 0; i < group_count; i++) {
        if (strcasecmp(groups[i].name, name) == 0 && (global < 0 || groups[i].global == global)) {
            return &groups[i];
        }
    }
    return NULL;
}

static int find_member(group_t *g, const char *name)
{
    name = strip_host(name);
    for (int i = 0; i < g->count; i++) {
        if (strcasecmp(g->members[i], name) == 0) {
            return i;
        }
    }
    return -1;
}

/* A null or empty server name, or this host's name (with or without a leading \\). */
static int is_this_machine(const char *server)
{
    if (server == NULL || *server == '\0') {
        return 1;
    }
    if (strncmp(server, "\\\\", 2) == 0) {
        server += 2;
    }
    return strcasecmp(server, host) == 0;
}

/* ---- UTF-16 and UTF-8 ---- */

static size_t length16(const wchar *s)
{
    size_t n = 0;
    while (s[n] != 0) {
        n++;
    }
    return n;
}

/* A malloc'ed UTF-8 copy of a UTF-16 string; NULL stays NULL. */
static char *from16(const wchar *s)
{
    if (s == NULL) {
        return NULL;
    }
    char *out = malloc(length16(s) * 3 + 1);
    char *o = out;
    for (; *s != 0; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        }
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = '\0';
    return out;
}

/* Writes s as UTF-16 at out, which has room for strlen(s) + 1 units; returns the unit after. */
static wchar *to16(const char *s, wchar *out)
{
    const unsigned char *p = (const unsigned char *)s;
    while (*p != 0) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--) {
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            *out++ = (wchar)(0xD800 + (c >> 10));
            *out++ = (wchar)(0xDC00 + (c & 0x3FF));
        } else {
            *out++ = (wchar)c;
        }
    }
    *out++ = 0;
    return out;
}

/*
 * A result buffer as the Net functions hand it out: count records followed by their strings,
 * in one block that NetApiBufferFree releases.
 */
typedef struct {
    char *base;
    wchar *strings;
} buffer_t;

static buffer_t new_buffer(int count, size_t record_size, size_t string_bytes)
{
    buffer_t b;
    b.base = calloc(1, count * record_size + string_bytes * sizeof(wchar) + sizeof(wchar));
    b.strings = (wchar *)(b.base + count * record_size);
    return b;
}

static wchar *put(buffer_t *b, const char *s)
{
    wchar *start = b->strings;
    b->strings = to16(s, b->strings);
    return start;
}

/* ---- Netapi32 ---- */

typedef struct {
    wchar *name;
    wchar *password;
    int32_t password_age;
    int32_t privilege;
    wchar *home_dir;
    wchar *comment;
    int32_t flags;
    wchar *script_path;
} USER_INFO_1;

typedef struct {
    wchar *name;
    wchar *comment;
} GROUP_INFO_1;

typedef struct {
    wchar *name;
    uint32_t attributes;
} GROUP_USERS_INFO_1;

typedef struct {
    wchar *domain_and_name;
} LOCALGROUP_MEMBERS_INFO_3;

#define USER_PRIV_USER 1
#define USER_PRIV_ADMIN 2
#define SE_GROUP_MANDATORY_ENABLED 7

/* Takes the lock and checks the server; a failure is returned with the lock released. */
static int enter(const char *server)
{
    pthread_mutex_lock(&lock);
    load();
    if (!is_this_machine(server)) {
        pthread_mutex_unlock(&lock);
        return NERR_InvalidComputer;
    }
    return NERR_Success;
}

/* The same for a UTF-16 server name, also checking the information level asked for. */
static int enter16(const wchar *servername, int level, int expected_level)
{
    char *server = from16(servername);
    int result = enter(server);
    free(server);
    if (result == NERR_Success && level != expected_level) {
        pthread_mutex_unlock(&lock);
        return ERROR_INVALID_LEVEL;
    }
    return result;
}

static int leave(int result)
{
    pthread_mutex_unlock(&lock);
    return result;
}

static void set_counts(int count, int *entriesread, int *totalentries, int *resume_handle)
{
    *entriesread = count;
    *totalentries = count;
    *resume_handle = 0;
}

int NetUserEnum(const wchar *servername, int level, int filter, void **buffer, int prefmaxlen,
                int *entriesread, int *totalentries, int *resume_handle)
{
    int result = enter16(servername, level, 1);
    if (result != NERR_Success) {
        return result;
    }
    size_t bytes = 0;
    for (int i = 0; i < user_count; i++) {
        bytes += strlen(users[i].name) + strlen(users[i].comment) + strlen(users[i].home) + 3;
    }
    buffer_t b = new_buffer(user_count, sizeof(USER_INFO_1), bytes);
    USER_INFO_1 *info = (USER_INFO_1 *)b.base;
    for (int i = 0; i < user_count; i++) {
        info[i].name = put(&b, users[i].name);
        info[i].privilege = users[i].id == 0 ? USER_PRIV_ADMIN : USER_PRIV_USER;
        info[i].home_dir = put(&b, users[i].home);
        info[i].comment = put(&b, users[i].comment);
    }
    *buffer = b.base;
    set_counts(user_count, entriesread, totalentries, resume_handle);
    return leave(NERR_Success);
}

static int group_enum(const wchar *servername, int global, int level, void **buffer,
                      int *entriesread, int *totalentries, int *resume_handle)
{
    int result = enter16(servername, level, 1);
    if (result != NERR_Success) {
        return result;
    }
    int count = 0;
    size_t bytes = 0;
    for (int i = 0; i < group_count; i++) {
        if (groups[i].global == global) {
            count++;
            bytes += strlen(groups[i].name) + strlen(groups[i].comment) + 2;
        }
    }
    buffer_t b = new_buffer(count, sizeof(GROUP_INFO_1), bytes);
    GROUP_INFO_1 *info = (GROUP_INFO_1 *)b.base;
    for (int i = 0; i < group_count; i++) {
        if (groups[i].global == global) {
            info->name = put(&b, groups[i].name);
            info->comment = put(&b, groups[i].comment);
            info++;
        }
    }
    *buffer = b.base;
    set_counts(count, entriesread, totalentries, resume_handle);
    return leave(NERR_Success);
}

int NetLocalGroupEnum(const wchar *servername, int level, void **buffer, int prefmaxlen,
                      int *entriesread, int *totalentries, int *resume_handle)
{
    return group_enum(servername, 0, level, buffer, entriesread, totalentries, resume_handle);
}

int NetGroupEnum(const wchar *servername, int level, void **buffer, int prefmaxlen,
                 int *entriesread, int *totalentries, int *resume_handle)
{
    return group_enum(servername, 1, level, buffer, entriesread, totalentries, resume_handle);
}

/* Local group members come as HOST\name, global group users as bare names. */
static int group_members(const wchar *servername, const wchar *groupname, int global, int level,
                         void **buffer, int *entriesread, int *totalentries, int *resume_handle)
{
    int result = enter16(servername, level, global ? 1 : 3);
    if (result != NERR_Success) {
        return result;
    }
    char *name = from16(groupname);
    group_t *g = name != NULL ? find_group(name, global) : NULL;
    free(name);
    if (g == NULL) {
        return leave(global ? NERR_GroupNotFound : ERROR_NO_SUCH_ALIAS);
    }
    size_t bytes = 0;
    for (int i = 0; i < g->count; i++) {
        bytes += strlen(host) + strlen(g->members[i]) + 2;
    }
    size_t record_size = global ? sizeof(GROUP_USERS_INFO_1) : sizeof(LOCALGROUP_MEMBERS_INFO_3);
    buffer_t b = new_buffer(g->count, record_size, bytes);
    for (int i = 0; i < g->count; i++) {
        if (global) {
            GROUP_USERS_INFO_1 *info = (GROUP_USERS_INFO_1 *)b.base + i;
            info->name = put(&b, g->members[i]);
            info->attributes = SE_GROUP_MANDATORY_ENABLED;
        } else {
            char qualified[512];
            snprintf(qualified, sizeof(qualified), "%s\\%s", host, g->members[i]);
            ((LOCALGROUP_MEMBERS_INFO_3 *)b.base)[i].domain_and_name = put(&b, qualified);
        }
    }
    *buffer = b.base;
    set_counts(g->count, entriesread, totalentries, resume_handle);
    return leave(NERR_Success);
}

int NetLocalGroupGetMembers(const wchar *servername, const wchar *groupname, int level, void **buffer,
                            int prefmaxlen, int *entriesread, int *totalentries, int *resume_handle)
{
    return group_members(servername, groupname, 0, level, buffer, entriesread, totalentries, resume_handle);
}

int NetGroupGetUsers(const wchar *servername, const wchar *groupname, int level, void **buffer,
                     int prefmaxlen, int *entriesread, int *totalentries, int *resume_handle)
{
    return group_members(servername, groupname, 1, level, buffer, entriesread, totalentries, resume_handle);
}

/* The name is taken by any account, user or group; the error names the kind being created. */
static int group_add(const char *server, int global, int level, const GROUP_INFO_1 *info, int *parm_err)
{
    *parm_err = 0;
    int result = enter(server);
    if (result != NERR_Success) {
        return result;
    }
    if (level != 1) {
        return leave(ERROR_INVALID_LEVEL);
    }
    char *name = from16(info->name);
    char *comment = from16(info->comment);
    if (name == NULL || *name == '\0') {
        result = ERROR_INVALID_PARAMETER;
    } else if (find_user(name) != NULL || find_group(name, -1) != NULL) {
        result = global ? NERR_GroupExists : ERROR_ALIAS_EXISTS;
    } else {
        add_group(strip_host(name), comment, global, next_group_id++);
    }
    free(name);
    free(comment);
    return leave(result);
}

int NetLocalGroupAdd(const wchar *servername, int level, const GROUP_INFO_1 *buffer, int *parm_err)
{
    char *server = from16(servername);
    int result = group_add(server, 0, level, buffer, parm_err);
    free(server);
    return result;
}

int NetGroupAdd(const char *servername, int level, const GROUP_INFO_1 *buffer, int *parm_err)
{
    return group_add(servername, 1, level, buffer, parm_err);
}

/* Adds (add != 0) or removes one member; a local group takes users and groups, a global one users. */
static int change_member(const char *server, const char *groupname, const char *member, int global, int add)
{
    int result = enter(server);
    if (result != NERR_Success) {
        return result;
    }
    group_t *g = groupname != NULL ? find_group(groupname, global) : NULL;
    if (g == NULL) {
        return leave(global ? NERR_GroupNotFound : ERROR_NO_SUCH_ALIAS);
    }
    int missing = global ? NERR_UserNotFound : ERROR_NO_SUCH_MEMBER;
    if (member == NULL) {
        return leave(missing);
    }
    int index = find_member(g, member);
    if (add) {
        user_t *u = find_user(member);
        group_t *m = global ? NULL : find_group(member, -1);
        if (u == NULL && m == NULL) {
            return leave(missing);
        }
        if (index >= 0) {
            return leave(global ? NERR_UserInGroup : ERROR_MEMBER_IN_ALIAS);
        }
        add_member(g, u != NULL ? u->name : m->name);
    } else {
        if (index < 0) {
            return leave(missing);
        }
        free(g->members[index]);
        g->members[index] = g->members[--g->count];
    }
    return leave(NERR_Success);
}

static int local_members(const char *servername, const char *groupname, uint32_t level,
                         const LOCALGROUP_MEMBERS_INFO_3 *buf, uint32_t totalentries, int add)
{
    if (level != 3) {
        return ERROR_INVALID_LEVEL;
    }
    for (uint32_t i = 0; i < totalentries; i++) {
        char *member = from16(buf[i].domain_and_name);
        int result = change_member(servername, groupname, member, 0, add);
        free(member);
        if (result != NERR_Success) {
            return result;
        }
    }
    return NERR_Success;
}

int NetLocalGroupAddMembers(const char *servername, const char *groupname, uint32_t level,
                            const LOCALGROUP_MEMBERS_INFO_3 *buf, uint32_t totalentries)
{
    return local_members(servername, groupname, level, buf, totalentries, 1);
}

int NetLocalGroupDelMembers(const char *servername, const char *groupname, uint32_t level,
                            const LOCALGROUP_MEMBERS_INFO_3 *buf, uint32_t totalentries)
{
    return local_members(servername, groupname, level, buf, totalentries, 0);
}

int NetGroupAddUser(const char *servername, const char *groupname, const char *username)
{
    return change_member(servername, groupname, username, 1, 1);
}

int NetGroupDelUser(const char *servername, const char *groupname, const char *username)
{
    return change_member(servername, groupname, username, 1, 0);
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}

/* ---- advapi32 ---- */

/*
 * Finds the account and its authority, the host name. The SID follows the Unix id mapping:
 * S-1-22-1-uid for users, S-1-22-2-id for groups. Too small a buffer fails with
 * ERROR_INSUFFICIENT_BUFFER and the sizes needed, counting the terminating null.
 */
int LookupAccountName(const char *lpSystemName, const char *lpAccountName, uint8_t *sid, int *cbSid,
                      char *referencedDomainName, int *cchReferencedDomainName, int *peUse)
{
    pthread_mutex_lock(&lock);
    load();
    int error = 0;
    user_t *u = NULL;
    group_t *g = NULL;
    if (!is_this_machine(lpSystemName)) {
        error = RPC_S_SERVER_UNAVAILABLE;
    } else if (lpAccountName == NULL || ((u = find_user(lpAccountName)) == NULL && (g = find_group(lpAccountName, -1)) == NULL)) {
        error = ERROR_NONE_MAPPED;
    } else {
        int host_length = (int)strlen(host);
        if (sid == NULL || *cbSid < 16 || referencedDomainName == NULL || *cchReferencedDomainName <= host_length) {
            *cbSid = 16;
            *cchReferencedDomainName = host_length + 1;
            error = ERROR_INSUFFICIENT_BUFFER;
        } else {
            unsigned id = u != NULL ? u->id : g->id;
            uint8_t value[16] = { 1, 2, 0, 0, 0, 0, 0, 22, u != NULL ? 1 : 2, 0, 0, 0,
                                  (uint8_t)id, (uint8_t)(id >> 8), (uint8_t)(id >> 16), (uint8_t)(id >> 24) };
            memcpy(sid, value, sizeof(value));
            *cbSid = 16;
            strcpy(referencedDomainName, host);
            *cchReferencedDomainName = host_length;
            *peUse = u != NULL ? SidTypeUser : g->global ? SidTypeGroup : SidTypeAlias;
        }
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return error == 0;
}

/* ---- kernel32 ---- */

typedef struct {
    int32_t dwSize;
    int32_t cntUsage;
    int32_t th32ProcessID;
    void *th32DefaultHeapID;
    int32_t th32ModuleID;
    int32_t cntThreads;
    int32_t th32ParentProcessID;
    int32_t pcPriClassBase;
    int32_t dwFlags;
    char szExeFile[520];
} PROCESSENTRY32;

typedef struct {
    PROCESSENTRY32 *entries;
    int count;
    int next;
} snapshot_t;

/* Reads one process from /proc/<pid>/stat: name, parent, priority and threads. */
static int read_process(const char *pid, PROCESSENTRY32 *entry)
{
    char path[64], line[1024];
    snprintf(path, sizeof(path), "/proc/%s/stat", pid);
    FILE *f = fopen(path, "r");
    if (f == NULL) {
        return 0;
    }
    size_t n = fread(line, 1, sizeof(line) - 1, f);
    fclose(f);
    line[n] = '\0';
    /* The name stands between the first '(' and the last ')', and may hold spaces. */
    char *open = strchr(line, '('), *close = strrchr(line, ')');
    if (open == NULL || close == NULL) {
        return 0;
    }
    memset(entry, 0, sizeof(*entry));
    entry->dwSize = sizeof(*entry);
    entry->th32ProcessID = atoi(pid);
    snprintf(entry->szExeFile, sizeof(entry->szExeFile), "%.*s", (int)(close - open - 1), open + 1);
    char state;
    long ppid, priority, threads;
    if (sscanf(close + 2, "%c %ld %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %ld %*s %ld",
               &state, &ppid, &priority, &threads) != 4) {
        return 0;
    }
    entry->th32ParentProcessID = (int32_t)ppid;
    entry->pcPriClassBase = (int32_t)priority;
    entry->cntThreads = (int32_t)threads;
    return 1;
}

#define TH32CS_SNAPPROCESS 2

void *CreateToolhelp32Snapshot(uint32_t dwFlags, uint32_t th32ProcessID)
{
    snapshot_t *s = calloc(1, sizeof(snapshot_t));
    if (!(dwFlags & TH32CS_SNAPPROCESS)) {
        return s;
    }
    DIR *proc = opendir("/proc");
    struct dirent *d;
    while (proc != NULL && (d = readdir(proc)) != NULL) {
        if (!isdigit((unsigned char)d->d_name[0])) {
            continue;
        }
        s->entries = realloc(s->entries, (s->count + 1) * sizeof(PROCESSENTRY32));
        if (read_process(d->d_name, &s->entries[s->count])) {
            s->count++;
        }
    }
    if (proc != NULL) {
        closedir(proc);
    }
    return s;
}

static int next_process(snapshot_t *s, PROCESSENTRY32 *lppe)
{
    if (lppe->dwSize != (int32_t)sizeof(PROCESSENTRY32)) {
        errno = ERROR_BAD_LENGTH;
        return 0;
    }
    if (s == NULL || s->next >= s->count) {
        errno = ERROR_NO_MORE_FILES;
        return 0;
    }
    *lppe = s->entries[s->next++];
    return 1;
}

int Process32First(snapshot_t *hSnapshot, PROCESSENTRY32 *lppe)
{
    if (hSnapshot != NULL) {
        hSnapshot->next = 0;
    }
    return next_process(hSnapshot, lppe);
}

int Process32Next(snapshot_t *hSnapshot, PROCESSENTRY32 *lppe)
{
    return next_process(hSnapshot, lppe);
}

/* The only handle handed out here is a snapshot. */
int CloseHandle(snapshot_t *hObject)
{
    if (hObject != NULL) {
        free(hObject->entries);
        free(hObject);
    }
    return 1;
}
