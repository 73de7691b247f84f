/*
 * Stand-in for the native statistics library `jalvonia`, which can't be had here. It exports only
 * the entry points that src/Interop.cs calls on this platform, with its signatures and layouts, and
 * keeps the events in a SQLCipher database. No statistics server is rebuilt: an upload marks the
 * events uploaded and says so in the log.
 */
#define _GNU_SOURCE
#define SQLITE_HAS_CODEC 1
#include <sqlcipher/sqlite3.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

/* The values of src/tstats_result_t.cs and src/tstats_log_level_t.cs. */
enum { TSTATS_RESULT_OK = 0, TSTATS_RESULT_ALLOCATION_FAILED = 4, TSTATS_RESULT_INVALID_PARAMETER = 6,
       TSTATS_RESULT_OPERATION_FAILED = 7 };
enum { TSTATS_LOG_ERROR = 0, TSTATS_LOG_WARN = 1, TSTATS_LOG_INFO = 2, TSTATS_LOG_DEBUG = 3 };

/* The stand-in's own key for encrypted databases. */
#define DATABASE_KEY "jalvonia stand-in key"

/* Events recorded while recording is off go to the TEMP table of the same name, never to the file. */
#define EVENT_COLUMNS " (id INTEGER PRIMARY KEY, key TEXT NOT NULL, arguments TEXT, time INTEGER NOT NULL," \
    " app_name TEXT, app_version TEXT, tracker_id TEXT, uploaded INTEGER NOT NULL DEFAULT 0);"

typedef struct
{
    uint8_t internal_flag;
    uint8_t database_encrypted;
    char database_path[1024];
    char server_url[1024];
    int64_t entries_max_length;
    int64_t entries_max_count;
    int64_t entries_max_count_per_session;
    int64_t upload_periodicity;
} tstats_config_t;

typedef void (*tstats_log_func_t)(void *log_context, int level, const char *text);

typedef struct
{
    tstats_log_func_t log_func;
    void *log_context;
} tstats_custom_log_t;

typedef struct
{
    tstats_custom_log_t log;
    tstats_config_t config;
    sqlite3 *db;
} tstats_api_t;

typedef struct
{
    tstats_api_t *api;
    char *app_name;
    char *app_version;
    char *tracker_id;
    int allow_record;
    int allow_upload;
} tstats_context_t;

/* Statistics consent is one setting for the whole process. */
static int allow_statistics_set;
static int allow_statistics;

static void log_text(tstats_api_t *api, int level, const char *format, ...)
{
    char *text;
    va_list args;
    if (api->log.log_func == NULL)
    {
        return;
    }
    va_start(args, format);
    if (vasprintf(&text, format, args) >= 0)
    {
        api->log.log_func(api->log.log_context, level, text);
        free(text);
    }
    va_end(args);
}

/* Creates each missing folder above the file at path. */
static void make_parent_folders(const char *path)
{
    char *folder = strdup(path);
    for (char *slash = strchr(folder, '/'); slash != NULL; slash = strchr(slash + 1, '/'))
    {
        *slash = '\0';
        mkdir(folder, 0755);
        *slash = '/';
    }
    free(folder);
}

void tstats_config_get_default(tstats_config_t *config)
{
    if (config != NULL)
    {
        memset(config, 0, sizeof *config);
        config->database_encrypted = 1;
    }
}

int tstats_api_create(tstats_api_t **api, const tstats_custom_log_t *custom_log, const tstats_config_t *config)
{
    tstats_api_t *created;
    if (api == NULL || custom_log == NULL || config == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    *api = NULL;
    created = calloc(1, sizeof *created);
    if (created == NULL)
    {
        return TSTATS_RESULT_ALLOCATION_FAILED;
    }
    created->log = *custom_log;
    created->config = *config;

    make_parent_folders(config->database_path);
    if (sqlite3_open(config->database_path, &created->db) != SQLITE_OK
        || (config->database_encrypted && sqlite3_key(created->db, DATABASE_KEY, strlen(DATABASE_KEY)) != SQLITE_OK)
        || sqlite3_exec(created->db, "CREATE TABLE IF NOT EXISTS main.events" EVENT_COLUMNS
               "CREATE TEMP TABLE events" EVENT_COLUMNS, NULL, NULL, NULL) != SQLITE_OK)
    {
        log_text(created, TSTATS_LOG_ERROR, "Can't open database %s: %s", config->database_path,
            sqlite3_errmsg(created->db));
        sqlite3_close(created->db);
        free(created);
        return TSTATS_RESULT_OPERATION_FAILED;
    }
    log_text(created, TSTATS_LOG_INFO, "Database opened: %s (%s)", config->database_path,
        config->database_encrypted ? "encrypted" : "not encrypted");
    *api = created;
    return TSTATS_RESULT_OK;
}

int tstats_api_destroy(tstats_api_t *api)
{
    if (api == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    sqlite3_close(api->db);
    free(api);
    return TSTATS_RESULT_OK;
}

int tstats_context_create(tstats_context_t **context, tstats_api_t *api, const char *app_name, const char *app_version)
{
    if (context == NULL || api == NULL || app_name == NULL || app_version == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    *context = calloc(1, sizeof **context);
    if (*context == NULL)
    {
        return TSTATS_RESULT_ALLOCATION_FAILED;
    }
    (*context)->api = api;
    (*context)->app_name = strdup(app_name);
    (*context)->app_version = strdup(app_version);
    return TSTATS_RESULT_OK;
}

int tstats_context_destroy(tstats_context_t *context)
{
    if (context == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    free(context->app_name);
    free(context->app_version);
    free(context->tracker_id);
    free(context);
    return TSTATS_RESULT_OK;
}

int tstats_record_with_specified_time(tstats_context_t *context, int64_t unix_timestamp, const char *key,
    const char *arguments)
{
    sqlite3_stmt *insert;
    char *sql;
    int rc;
    if (context == NULL || key == NULL || key[0] == '\0')
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    sql = sqlite3_mprintf("INSERT INTO %s.events (key, arguments, time, app_name, app_version, tracker_id)"
        " VALUES (?, ?, ?, ?, ?, ?)", context->allow_record ? "main" : "temp");
    rc = sqlite3_prepare_v2(context->api->db, sql, -1, &insert, NULL);
    sqlite3_free(sql);
    if (rc == SQLITE_OK)
    {
        sqlite3_bind_text(insert, 1, key, -1, SQLITE_TRANSIENT);
        sqlite3_bind_text(insert, 2, arguments, -1, SQLITE_TRANSIENT);
        sqlite3_bind_int64(insert, 3, unix_timestamp);
        sqlite3_bind_text(insert, 4, context->app_name, -1, SQLITE_TRANSIENT);
        sqlite3_bind_text(insert, 5, context->app_version, -1, SQLITE_TRANSIENT);
        sqlite3_bind_text(insert, 6, context->tracker_id, -1, SQLITE_TRANSIENT);
        rc = sqlite3_step(insert);
    }
    sqlite3_finalize(insert);
    if (rc != SQLITE_DONE)
    {
        log_text(context->api, TSTATS_LOG_ERROR, "Can't record %s: %s", key, sqlite3_errmsg(context->api->db));
        return TSTATS_RESULT_OPERATION_FAILED;
    }
    log_text(context->api, TSTATS_LOG_DEBUG, "Recorded %s: %s", key, arguments != NULL ? arguments : "");
    return TSTATS_RESULT_OK;
}

int tstats_record(tstats_context_t *context, const char *key, const char *arguments)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return tstats_record_with_specified_time(context, (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000, key,
        arguments);
}

int tstats_upload(tstats_context_t *context)
{
    const char *refusal = NULL;
    int count;
    if (context == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    if (!context->allow_upload)
    {
        refusal = "upload is not allowed";
    }
    else if (!allow_statistics)
    {
        refusal = "statistics consent is not given";
    }
    if (refusal != NULL)
    {
        log_text(context->api, TSTATS_LOG_WARN, "Nothing uploaded: %s", refusal);
        return TSTATS_RESULT_OPERATION_FAILED;
    }
    count = sqlite3_total_changes(context->api->db);
    if (sqlite3_exec(context->api->db, "UPDATE main.events SET uploaded = 1 WHERE uploaded = 0;"
            "UPDATE temp.events SET uploaded = 1 WHERE uploaded = 0;", NULL, NULL, NULL) != SQLITE_OK)
    {
        log_text(context->api, TSTATS_LOG_ERROR, "Can't upload: %s", sqlite3_errmsg(context->api->db));
        return TSTATS_RESULT_OPERATION_FAILED;
    }
    count = sqlite3_total_changes(context->api->db) - count;
    log_text(context->api, TSTATS_LOG_INFO, "Uploaded %d events to %s", count,
        context->api->config.server_url[0] != '\0' ? context->api->config.server_url : "default");
    return TSTATS_RESULT_OK;
}

int tstats_set_allow_record(tstats_context_t *context, int allow_record)
{
    if (context == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    context->allow_record = allow_record;
    return TSTATS_RESULT_OK;
}

int tstats_set_allow_upload(tstats_context_t *context, int allow_upload)
{
    if (context == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    context->allow_upload = allow_upload;
    return TSTATS_RESULT_OK;
}

/* tracker_id_length counts UTF-16 characters, as the managed caller does; tracker_id is UTF-8. */
int tstats_set_tracker_id(tstats_context_t *context, const char *tracker_id, int tracker_id_length)
{
    size_t size = 0;
    if (context == NULL || tracker_id == NULL || tracker_id_length <= 0)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    while (tracker_id_length > 0 && tracker_id[size] != '\0')
    {
        unsigned char lead = (unsigned char)tracker_id[size];
        size += lead >= 0xF0 ? 4 : lead >= 0xE0 ? 3 : lead >= 0xC0 ? 2 : 1;
        tracker_id_length -= lead >= 0xF0 ? 2 : 1;
    }
    free(context->tracker_id);
    context->tracker_id = strndup(tracker_id, size);
    return TSTATS_RESULT_OK;
}

int tstats_set_allow_statistics(int allow, const char *api_key)
{
    if (api_key == NULL || api_key[0] == '\0')
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    allow_statistics_set = 1;
    allow_statistics = allow != 0;
    return TSTATS_RESULT_OK;
}

int tstats_get_allow_statistics(int *allow)
{
    if (allow == NULL)
    {
        return TSTATS_RESULT_INVALID_PARAMETER;
    }
    if (!allow_statistics_set)
    {
        return TSTATS_RESULT_OPERATION_FAILED;
    }
    *allow = allow_statistics;
    return TSTATS_RESULT_OK;
}
