/* Stand-in for the ATLAS Radio worker (atlas-radio-client.exe). The real worker links the window
 * to the ATLAS server and to DCS; neither can be had here. This one only does what RadioUI calls:
 * started with -config <config.json>, it reads that file once a second and writes status.json in
 * the same folder. A paused config reports DISCONNECTED; otherwise dcs.json in that folder, a JSON
 * object that stands in for what DCS reports, makes it CONNECTED with every field of dcs.json
 * copied in, and without dcs.json it reports WAITING_DCS. Likewise route.json, when present, is
 * copied to route-load-status.json with a fresh updated. Build it with gcc to RadioUI's
 * WorkerPath: RadioUI finds a running worker by process name and module path. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static char *read_file(const char *path)
{
  FILE *file = fopen(path, "rb");
  if (!file) return NULL;
  fseek(file, 0, SEEK_END);
  long length = ftell(file);
  fseek(file, 0, SEEK_SET);
  char *text = malloc(length + 1);
  size_t got = fread(text, 1, length, file);
  text[got] = 0;
  fclose(file);
  return text;
}

/* The value after "key": in a JSON object, or NULL. */
static const char *value_of(const char *json, const char *key)
{
  char pattern[64];
  snprintf(pattern, sizeof pattern, "\"%s\"", key);
  const char *at = strstr(json, pattern);
  if (!at) return NULL;
  at += strlen(pattern);
  while (isspace((unsigned char)*at)) at++;
  if (*at++ != ':') return NULL;
  while (isspace((unsigned char)*at)) at++;
  return at;
}

/* Length of the JSON string token that starts at text, quotes and escapes included. */
static size_t string_token(const char *text)
{
  if (*text != '"') return 0;
  size_t length = 1;
  while (text[length] && text[length] != '"') length += text[length] == '\\' && text[length + 1] ? 2 : 1;
  return text[length] == '"' ? length + 1 : 0;
}

/* The fields of the JSON object in folder/name, without its braces, or NULL; *text is to be freed. */
static char *object_fields(const char *folder, const char *name, char **text)
{
  char path[4096];
  snprintf(path, sizeof path, "%s/%s", folder, name);
  char *fields = *text = read_file(path);
  if (!fields) return NULL;
  while (isspace((unsigned char)*fields)) fields++;
  char *end = fields + strlen(fields);
  while (end > fields && isspace((unsigned char)end[-1])) end--;
  if (*fields != '{' || end == fields || end[-1] != '}') return NULL;
  end[-1] = 0;
  return fields + 1;
}

/* Writes folder/name through a temp file and rename: the copied fields, then the worker's own
 * fields, which come last so they stand over any of the same name. */
static void write_object(const char *folder, const char *name, const char *fields, const char *own)
{
  char path[4096], temp[4096];
  snprintf(path, sizeof path, "%s/%s", folder, name);
  snprintf(temp, sizeof temp, "%s/%s.tmp", folder, name);
  FILE *out = fopen(temp, "wb");
  if (!out) return;
  fputc('{', out);
  if (fields && strspn(fields, " \t\r\n") < strlen(fields)) fprintf(out, "%s,", fields);
  fprintf(out, "%s}", own);
  fclose(out);
  rename(temp, path);
}

static void write_status(const char *folder, const char *config_path)
{
  char *config = read_file(config_path);
  if (!config) return;
  const char *server = value_of(config, "server"), *paused = value_of(config, "paused");
  size_t server_length = server ? string_token(server) : 0;
  if (!server_length) { server = "\"\""; server_length = 2; }

  char *dcs, *fields = object_fields(folder, "dcs.json", &dcs);
  const char *state, *detail;
  if (paused && strncmp(paused, "true", 4) == 0)
  { state = "DISCONNECTED"; detail = "Radio was disconnected by you. Paste a code or press Connect to resume."; fields = NULL; }
  else if (fields) { state = "CONNECTED"; detail = "Authenticated with ATLAS and linked to DCS."; }
  else { state = "WAITING_DCS"; detail = "Authenticated with ATLAS. Start DCS to link your aircraft."; }

  char own[8192];
  snprintf(own, sizeof own, "\"updated\":%ld,\"state\":\"%s\",\"detail\":\"%s\",\"server\":%.*s",
           (long)time(NULL), state, detail, (int)server_length, server);
  write_object(folder, "status.json", fields, own);
  free(dcs);
  free(config);
}

/* route.json, when present, stands in for what the ATLAS server and the DCS DTC loader report
 * about accepted-route preparation: its fields go to route-load-status.json with a fresh updated. */
static void write_route_status(const char *folder)
{
  char *route, *fields = object_fields(folder, "route.json", &route), own[64];
  if (fields)
  {
    snprintf(own, sizeof own, "\"updated\":%ld", (long)time(NULL));
    write_object(folder, "route-load-status.json", fields, own);
  }
  free(route);
}

int main(int argc, char **argv)
{
  const char *config_path = NULL;
  for (int index = 1; index + 1 < argc; index++) if (strcmp(argv[index], "-config") == 0) config_path = argv[index + 1];
  if (!config_path) { fprintf(stderr, "usage: atlas-radio-client -config <config.json>\n"); return 2; }

  char folder[4096];
  snprintf(folder, sizeof folder, "%s", config_path);
  char *slash = strrchr(folder, '/');
  if (slash) *slash = 0; else strcpy(folder, ".");

  for (;;)
  {
    write_status(folder, config_path);
    write_route_status(folder);
    sleep(1);
  }
}
