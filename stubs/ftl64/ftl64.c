/*
 * STAND-IN for the native teach-language compiler ftl64.dll; it is not that compiler.
 * gcc builds it into a shared library named ftl64.dll (stubs/ftl64/ftl64.targets), and a real
 * ftl64.dll takes its place. It checks API, variable and statement sources, keeps the declared
 * types, signatures and variables for the wrapper, reports every error through the host's log,
 * allocates through the host and binds each extern through the host's lookups. It runs no program.
 */
#include <setjmp.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define FTL_VERSION "1.0.0"

enum { FTL_LOG_ERROR = 3 };

enum ftl_log_arg_t {
    FTL_LOG_ARG_END, FTL_LOG_ARG_EXPECTED_TOKEN_TYPE, FTL_LOG_ARG_GOT_TOKEN_TYPE, FTL_LOG_ARG_IDENTIFIER,
    FTL_LOG_ARG_SOURCE_TYPE, FTL_LOG_ARG_DESTINATION_TYPE, FTL_LOG_ARG_LOCATION
};

enum ftl_filetype {
    NO_FILETYPE, FILETYPE_API, FILETYPE_PROJECT_VAR, FILETYPE_PROGRAM_VAR, FILETYPE_PROGRAM_STMTS,
    FILETYPE_PROJECT_GLOBAL_VARS
};

enum ftl_scope {
    FTL_SCOPE_TYPE_INVALID, FTL_SCOPE_TYPE_API, FTL_SCOPE_TYPE_PROJECT, FTL_SCOPE_TYPE_PROGRAM,
    FTL_SCOPE_TYPE_PROJECT_GLOBAL
};

enum ftl_direction { FTL_ARGUMENT_DIRECTION_IN, FTL_ARGUMENT_DIRECTION_IN_OUT, FTL_ARGUMENT_DIRECTION_OUT };

enum ftl_type_kind {
    FTL_TYPE_BASE, FTL_TYPE_ENUM, FTL_TYPE_RANGE, FTL_TYPE_ALIAS, FTL_TYPE_CLASS, FTL_TYPE_REFERENCE,
    FTL_TYPE_ARRAY
};

enum ftl_error {
    FTL_OK, FTL_ERROR_SYNTAX, FTL_ERROR_UNKNOWN_TYPE, FTL_ERROR_UNKNOWN_IDENTIFIER, FTL_ERROR_DUPLICATE,
    FTL_ERROR_TYPE_MISMATCH, FTL_ERROR_VAR_GLOBAL_NOT_ALLOWED, FTL_ERROR_EXTERN_NOT_FOUND
};

static const char *error_strings[] = {
    "no error", "syntax error", "unknown type", "unknown identifier", "duplicate declaration",
    "initial value of the wrong type", "global variables are not allowed in this API", "extern not found"
};

/* token ids: the same numbers as the language server's token enum */
enum ftl_token {
    TOK_END_OF_FILE, TOK_IDENTIFIER, TOK_INTEGER, TOK_REAL, TOK_STRING, TOK_ARGINFO,
    TOK_COLON, TOK_SEMICOLON, TOK_COMMA, TOK_DOT, TOK_DOTDOT, TOK_ASSIGN, TOK_LPAREN, TOK_RPAREN,
    TOK_LBRACKET, TOK_RBRACKET, TOK_MINUS, TOK_OPERATOR,
    TOK_TYPE, TOK_END_TYPE, TOK_CLASS, TOK_EXTENDS, TOK_END_CLASS, TOK_VAR, TOK_PUBLIC, TOK_END_VAR,
    TOK_METHOD, TOK_END_METHOD, TOK_FUNCTION, TOK_END_FUNCTION, TOK_EXTERN, TOK_DO, TOK_VAR_INPUT,
    TOK_VAR_IN_OUT, TOK_VAR_OUTPUT, TOK_VAR_GLOBAL, TOK_MAPTO, TOK_ARRAY, TOK_OF, TOK_TRUE, TOK_FALSE,
    TOK_KEYWORD, TOK_INVALID
};

static const struct { const char *word; int token; } keywords[] = {
    {"TYPE", TOK_TYPE}, {"END_TYPE", TOK_END_TYPE}, {"CLASS", TOK_CLASS}, {"EXTENDS", TOK_EXTENDS},
    {"END_CLASS", TOK_END_CLASS}, {"VAR", TOK_VAR}, {"PUBLIC", TOK_PUBLIC}, {"END_VAR", TOK_END_VAR},
    {"METHOD", TOK_METHOD}, {"END_METHOD", TOK_END_METHOD}, {"FUNCTION", TOK_FUNCTION},
    {"END_FUNCTION", TOK_END_FUNCTION}, {"EXTERN", TOK_EXTERN}, {"DO", TOK_DO}, {"VAR_INPUT", TOK_VAR_INPUT},
    {"VAR_IN_OUT", TOK_VAR_IN_OUT}, {"VAR_OUTPUT", TOK_VAR_OUTPUT}, {"VAR_GLOBAL", TOK_VAR_GLOBAL},
    {"MAPTO", TOK_MAPTO}, {"ARRAY", TOK_ARRAY}, {"OF", TOK_OF}, {"TRUE", TOK_TRUE}, {"FALSE", TOK_FALSE},
    /* statement keywords */
    {"IF", TOK_KEYWORD}, {"THEN", TOK_KEYWORD}, {"ELSIF", TOK_KEYWORD}, {"ELSE", TOK_KEYWORD},
    {"END_IF", TOK_KEYWORD}, {"CASE", TOK_KEYWORD}, {"END_CASE", TOK_KEYWORD}, {"FOR", TOK_KEYWORD},
    {"TO", TOK_KEYWORD}, {"BY", TOK_KEYWORD}, {"END_FOR", TOK_KEYWORD}, {"WHILE", TOK_KEYWORD},
    {"END_WHILE", TOK_KEYWORD}, {"REPEAT", TOK_KEYWORD}, {"UNTIL", TOK_KEYWORD}, {"END_REPEAT", TOK_KEYWORD},
    {"RETURN", TOK_KEYWORD}, {"EXIT", TOK_KEYWORD}, {"CONTINUE", TOK_KEYWORD}, {"AND", TOK_KEYWORD},
    {"OR", TOK_KEYWORD}, {"XOR", TOK_KEYWORD}, {"NOT", TOK_KEYWORD}, {"MOD", TOK_KEYWORD},
    {"CALL", TOK_KEYWORD}, {"RUN", TOK_KEYWORD}, {"KILL", TOK_KEYWORD},
};

/* built-in types: name, size, category */
enum { CAT_NONE, CAT_UNKNOWN, CAT_BOOL, CAT_INT, CAT_REAL, CAT_STRING };
static const struct { const char *name; int size; int category; } builtins[] = {
    {"BOOL", 1, CAT_BOOL}, {"SINT", 1, CAT_INT}, {"USINT", 1, CAT_INT}, {"BYTE", 1, CAT_INT},
    {"INT", 2, CAT_INT}, {"UINT", 2, CAT_INT}, {"WORD", 2, CAT_INT}, {"DINT", 4, CAT_INT},
    {"UDINT", 4, CAT_INT}, {"DWORD", 4, CAT_INT}, {"LINT", 8, CAT_INT}, {"ULINT", 8, CAT_INT},
    {"LWORD", 8, CAT_INT}, {"REAL", 4, CAT_REAL}, {"LREAL", 8, CAT_REAL}, {"STRING", 8, CAT_STRING},
};
#define BUILTIN_COUNT ((int)(sizeof(builtins) / sizeof(builtins[0])))

typedef struct ftl_location { const char *filename; int line; int column; } ftl_location;
typedef struct ftl_log_arg_tuple { int type; const void *value; } ftl_log_arg_tuple;
typedef void (*ftl_extern_fn)(void *opaque, void *args, uint64_t args_size);

/* the callbacks of the host, in the order of the wrapper's Host */
typedef struct host host;
struct host {
    void (*log)(host *h, int level, int code, const ftl_location *location, const ftl_log_arg_tuple *args);
    void *(*realloc)(host *h, void *pointer, int size);
    void (*free)(host *h, void *pointer);
    int (*lookup_extern_function)(host *h, const void *function, ftl_extern_fn *fn, void **opaque);
    int (*lookup_extern_method)(host *h, const void *method, ftl_extern_fn *fn, void **opaque);
    int (*lookup_extern_var)(host *h, const char *id, const void *type, void **extern_var);
    int (*call_program)(host *h, void *thread, const char *program);
    int (*run_program)(host *h, void *thread, const char *program);
    int (*kill_program)(host *h, void *thread, const char *program);
};

typedef struct vec { void **items; int count, capacity; } vec;

typedef struct type_desc {
    int kind, category;
    const char *name;
    ftl_location location;     /* where it was declared; no file for a built-in */
    int size, align;
    struct type_desc *base;    /* aliased type, base class, referenced type or array element */
    int min, max;              /* bounds of a range or an array */
    vec members;               /* enum values or own fields */
    vec methods;
    int class_id;
} type_desc;

/* an enum value (value), a field (value: offset) or an argument (value: direction) */
typedef struct member {
    const char *name;
    ftl_location location;
    int value, has_info;
    type_desc *type;
} member;

typedef struct signature {
    const char *name;
    ftl_location location;
    type_desc *return_type;
    int is_do_allowed, has_method_arg_info;
    uint32_t crc;
    vec args;
    ftl_extern_fn fn;
    void *opaque;
} signature;

typedef struct var {
    const char *name;
    ftl_location location;
    type_desc *type;
    int scope;
    const char *program;
    void *storage;
} var;

typedef struct block { struct block *next; } block;
#define BLOCK_SIZE 65536
#define BLOCK_HEADER 16

typedef struct ftl {
    host *host;
    block *blocks;
    char *next;
    size_t left;
    type_desc builtin_types[BUILTIN_COUNT];
    vec types, functions, vars;
    int class_count;
} ftl;

typedef struct token { int type; const char *text; int length; int line, column; } token;

typedef struct parser {
    ftl *f;
    const char *filename;
    token *tokens;
    int count, pos, status;
    int scope, globals_allowed;
    const char *program;
    jmp_buf recover;
} parser;

/* ---- memory: blocks from the host, freed together in ftl_destroy ---- */

static void *alloc(ftl *f, size_t size)
{
    size = (size + 15) & ~(size_t)15;
    if (size > f->left) {
        size_t block_size = size + BLOCK_HEADER > BLOCK_SIZE ? size + BLOCK_HEADER : BLOCK_SIZE;
        block *b = f->host->realloc(f->host, NULL, (int)block_size);
        b->next = f->blocks;
        f->blocks = b;
        f->next = (char *)b + BLOCK_HEADER;
        f->left = block_size - BLOCK_HEADER;
    }
    void *result = f->next;
    f->next += size;
    f->left -= size;
    memset(result, 0, size);
    return result;
}

static char *copy(ftl *f, const char *text, int length)
{
    char *result = alloc(f, (size_t)length + 1);
    memcpy(result, text, (size_t)length);
    return result;
}

static void push(ftl *f, vec *v, void *item)
{
    if (v->count == v->capacity) {
        int capacity = v->capacity ? v->capacity * 2 : 8;
        void **items = alloc(f, sizeof(void *) * (size_t)capacity);
        if (v->count) memcpy(items, v->items, sizeof(void *) * (size_t)v->count);
        v->items = items;
        v->capacity = capacity;
    }
    v->items[v->count++] = item;
}

/* ---- lexer ---- */

static int is_alpha(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_'; }
static int is_digit(char c) { return c >= '0' && c <= '9'; }

static void add_token(parser *p, int *capacity, int type, const char *text, int length, int line, int column)
{
    if (p->count == *capacity) {
        *capacity = *capacity ? *capacity * 2 : 256;
        p->tokens = p->f->host->realloc(p->f->host, p->tokens, (int)(sizeof(token) * (size_t)*capacity));
    }
    token t = { type, text, length, line, column };
    p->tokens[p->count++] = t;
}

static void lex(parser *p, const char *s)
{
    int capacity = 0, line = 0, column = 0;
    for (;;) {
        /* white space and comments */
        for (;;) {
            if (*s == '\n') { s++; line++; column = 0; }
            else if (*s == ' ' || *s == '\t' || *s == '\r') { s++; column++; }
            else if (s[0] == '/' && s[1] == '/') { while (*s && *s != '\n') { s++; column++; } }
            else if (s[0] == '(' && s[1] == '*') {
                s += 2; column += 2;
                while (*s && !(s[0] == '*' && s[1] == ')')) {
                    if (*s == '\n') { line++; column = 0; } else column++;
                    s++;
                }
                if (*s) { s += 2; column += 2; }
            }
            else break;
        }
        const char *start = s;
        int type, start_column = column;
        if (!*s) { add_token(p, &capacity, TOK_END_OF_FILE, s, 0, line, column); return; }
        if (is_alpha(*s)) {
            while (is_alpha(*s) || is_digit(*s)) s++;
            type = TOK_IDENTIFIER;
            for (size_t i = 0; i < sizeof(keywords) / sizeof(keywords[0]); i++) {
                if (strlen(keywords[i].word) == (size_t)(s - start) && !strncasecmp(keywords[i].word, start, (size_t)(s - start))) {
                    type = keywords[i].token;
                    break;
                }
            }
        } else if (is_digit(*s)) {
            type = TOK_INTEGER;
            while (is_digit(*s) || *s == '_') s++;
            if (s[0] == '.' && is_digit(s[1])) {
                type = TOK_REAL;
                s++;
                while (is_digit(*s)) s++;
            }
            if ((*s == 'e' || *s == 'E') && (is_digit(s[1]) || ((s[1] == '-' || s[1] == '+') && is_digit(s[2])))) {
                type = TOK_REAL;
                s += 2;
                while (is_digit(*s)) s++;
            }
        } else if (*s == '\'' || *s == '"') {
            char quote = *s++;
            type = TOK_STRING;
            while (*s && *s != quote && *s != '\n') s += (s[0] == '$' && s[1]) ? 2 : 1;
            if (*s == quote) s++;
        } else if (!strncasecmp(s, "{arginfo}", 9)) {
            type = TOK_ARGINFO;
            s += 9;
        } else if (s[0] == ':' && s[1] == '=') { type = TOK_ASSIGN; s += 2; }
        else if (s[0] == '.' && s[1] == '.') { type = TOK_DOTDOT; s += 2; }
        else if ((s[0] == '<' && (s[1] == '=' || s[1] == '>')) || (s[0] == '>' && s[1] == '=') || (s[0] == '*' && s[1] == '*')) {
            type = TOK_OPERATOR;
            s += 2;
        } else {
            switch (*s) {
            case ':': type = TOK_COLON; break;
            case ';': type = TOK_SEMICOLON; break;
            case ',': type = TOK_COMMA; break;
            case '.': type = TOK_DOT; break;
            case '(': type = TOK_LPAREN; break;
            case ')': type = TOK_RPAREN; break;
            case '[': type = TOK_LBRACKET; break;
            case ']': type = TOK_RBRACKET; break;
            case '-': type = TOK_MINUS; break;
            default: type = strchr("+*/=<>^&#", *s) ? TOK_OPERATOR : TOK_INVALID; break;
            }
            s++;
        }
        column += (int)(s - start);
        add_token(p, &capacity, type, start, (int)(s - start), line, start_column);
    }
}

/* ---- names ---- */

static int same_name(const char *name, const token *t)
{
    return !strncasecmp(name, t->text, (size_t)t->length) && name[t->length] == 0;
}

static type_desc *find_type(ftl *f, const token *t)
{
    for (int i = 0; i < BUILTIN_COUNT; i++)
        if (same_name(f->builtin_types[i].name, t)) return &f->builtin_types[i];
    for (int i = 0; i < f->types.count; i++) {
        type_desc *type = f->types.items[i];
        if (same_name(type->name, t)) return type;
    }
    return NULL;
}

static signature *find_function(ftl *f, const token *t)
{
    for (int i = 0; i < f->functions.count; i++) {
        signature *s = f->functions.items[i];
        if (same_name(s->name, t)) return s;
    }
    return NULL;
}

/* a program's variables are seen by its own statements only */
static var *find_var(ftl *f, const token *t, const char *program)
{
    for (int i = 0; i < f->vars.count; i++) {
        var *v = f->vars.items[i];
        if (same_name(v->name, t) && (v->scope != FTL_SCOPE_TYPE_PROGRAM || (program && !strcmp(v->program, program))))
            return v;
    }
    return NULL;
}

static type_desc *find_enum_value(ftl *f, const token *t)
{
    for (int i = 0; i < f->types.count; i++) {
        type_desc *type = f->types.items[i];
        for (int j = 0; type->kind == FTL_TYPE_ENUM && j < type->members.count; j++)
            if (same_name(((member *)type->members.items[j])->name, t)) return type;
    }
    return NULL;
}

static member *find_member(vec *members, const token *t)
{
    for (int i = 0; i < members->count; i++)
        if (same_name(((member *)members->items[i])->name, t)) return members->items[i];
    return NULL;
}

/* ---- errors ---- */

static void report(parser *p, int code, const token *at, const ftl_log_arg_tuple *args)
{
    ftl_location location = { p->filename, at->line, at->column };
    p->status = code;
    p->f->host->log(p->f->host, FTL_LOG_ERROR, code, &location, args);
}

static void report_name(parser *p, int code, const token *at)
{
    ftl_log_arg_tuple args[] = { {FTL_LOG_ARG_IDENTIFIER, copy(p->f, at->text, at->length)}, {FTL_LOG_ARG_END, NULL} };
    report(p, code, at, args);
}

static void report_duplicate(parser *p, const token *at, const ftl_location *first)
{
    ftl_log_arg_tuple args[] = {
        {FTL_LOG_ARG_IDENTIFIER, copy(p->f, at->text, at->length)},
        {FTL_LOG_ARG_LOCATION, first->filename ? first : NULL},
        {FTL_LOG_ARG_END, NULL}
    };
    report(p, FTL_ERROR_DUPLICATE, at, args);
}

/* reports the token that was not expected and goes back to the start of the declaration */
__attribute__((noreturn)) static void syntax_error(parser *p, int expected, const token *got)
{
    ftl_log_arg_tuple args[] = {
        {FTL_LOG_ARG_EXPECTED_TOKEN_TYPE, (void *)(intptr_t)expected},
        {FTL_LOG_ARG_GOT_TOKEN_TYPE, (void *)(intptr_t)got->type},
        {FTL_LOG_ARG_END, NULL}
    };
    report(p, FTL_ERROR_SYNTAX, got, args);
    longjmp(p->recover, 1);
}

/* ---- parser helpers ---- */

static token *peek(parser *p) { return &p->tokens[p->pos]; }

static int accept(parser *p, int type)
{
    if (peek(p)->type != type) return 0;
    p->pos++;
    return 1;
}

static token *expect(parser *p, int type)
{
    if (peek(p)->type != type) syntax_error(p, type, peek(p));
    return &p->tokens[p->pos++];
}

static int parse_int(parser *p)
{
    int negative = accept(p, TOK_MINUS);
    int value = (int)strtol(expect(p, TOK_INTEGER)->text, NULL, 10);
    return negative ? -value : value;
}

static ftl_location location_of(parser *p, const token *t)
{
    ftl_location location = { p->filename, t->line, t->column };
    return location;
}

static type_desc *new_type(parser *p, int kind, const char *name, const token *at)
{
    type_desc *type = alloc(p->f, sizeof(type_desc));
    type->kind = kind;
    type->name = name;
    type->location = location_of(p, at);
    type->size = type->align = 4;
    return type;
}

static member *new_member(parser *p, const token *name, int value, type_desc *type)
{
    member *m = alloc(p->f, sizeof(member));
    m->name = copy(p->f, name->text, name->length);
    m->location = location_of(p, name);
    m->value = value;
    m->type = type;
    return m;
}

static int align_up(int offset, int align) { return (offset + align - 1) / align * align; }

/* a name that an API declares must be new among types, functions and global variables */
static int is_new_api_name(parser *p, const token *name)
{
    type_desc *type = find_type(p->f, name);
    signature *function = find_function(p->f, name);
    var *v = find_var(p->f, name, NULL);
    const ftl_location *first = type ? &type->location : function ? &function->location : v ? &v->location : NULL;
    if (first) report_duplicate(p, name, first);
    return !first;
}

static type_desc *named_type(parser *p, const token *name)
{
    type_desc *type = find_type(p->f, name);
    if (type) return type;
    report_name(p, FTL_ERROR_UNKNOWN_TYPE, name);
    /* stands for the unknown type, so that the declaration is still kept */
    type = new_type(p, FTL_TYPE_BASE, copy(p->f, name->text, name->length), name);
    type->category = CAT_UNKNOWN;
    return type;
}

/* name, MAPTO type or ARRAY[a..b] OF type */
static type_desc *parse_typespec(parser *p)
{
    token *start = peek(p);
    if (accept(p, TOK_MAPTO)) {
        type_desc *target = parse_typespec(p);
        char *name = alloc(p->f, strlen(target->name) + 7);
        sprintf(name, "MAPTO %s", target->name);
        type_desc *type = new_type(p, FTL_TYPE_REFERENCE, name, start);
        type->base = target;
        type->size = type->align = 8;
        return type;
    }
    if (accept(p, TOK_ARRAY)) {
        expect(p, TOK_LBRACKET);
        int min = parse_int(p);
        expect(p, TOK_DOTDOT);
        int max = parse_int(p);
        expect(p, TOK_RBRACKET);
        expect(p, TOK_OF);
        type_desc *element = parse_typespec(p);
        char *name = alloc(p->f, strlen(element->name) + 40);
        sprintf(name, "ARRAY[%d..%d] OF %s", min, max, element->name);
        type_desc *type = new_type(p, FTL_TYPE_ARRAY, name, start);
        type->base = element;
        type->min = min;
        type->max = max;
        type->size = (max - min + 1) * element->size;
        type->align = element->align;
        return type;
    }
    return named_type(p, expect(p, TOK_IDENTIFIER));
}

/* ---- API sources ---- */

static uint32_t crc_add(uint32_t crc, const char *text)
{
    crc = ~crc;
    for (; *text; text++) {
        crc ^= (unsigned char)*text;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
    }
    return ~crc;
}

/* the signature CRC covers the owner, the name, DO, each argument and the return type */
static uint32_t signature_crc(const signature *s, const type_desc *owner)
{
    static const char *directions[] = { "IN ", "IN_OUT ", "OUT " };
    uint32_t crc = crc_add(0, owner ? owner->name : "");
    crc = crc_add(crc, s->is_do_allowed ? ".DO " : ".");
    crc = crc_add(crc, s->name);
    for (int i = 0; i < s->args.count; i++) {
        member *arg = s->args.items[i];
        crc = crc_add(crc, directions[arg->value]);
        crc = crc_add(crc, arg->type->name);
    }
    return crc_add(crc, s->return_type ? s->return_type->name : "");
}

/* METHOD or FUNCTION EXTERN [{arginfo}] [DO] name [: type], argument blocks, END_METHOD or END_FUNCTION */
static void parse_signature(parser *p, int end, type_desc *owner)
{
    p->pos++;
    expect(p, TOK_EXTERN);
    signature *s = alloc(p->f, sizeof(signature));
    s->has_method_arg_info = owner && accept(p, TOK_ARGINFO);
    s->is_do_allowed = accept(p, TOK_DO);
    token *name = expect(p, TOK_IDENTIFIER);
    s->name = copy(p->f, name->text, name->length);
    s->location = location_of(p, name);
    if (accept(p, TOK_COLON)) s->return_type = parse_typespec(p);
    while (peek(p)->type == TOK_VAR_INPUT || peek(p)->type == TOK_VAR_IN_OUT || peek(p)->type == TOK_VAR_OUTPUT) {
        int direction = peek(p)->type == TOK_VAR_INPUT ? FTL_ARGUMENT_DIRECTION_IN
                      : peek(p)->type == TOK_VAR_IN_OUT ? FTL_ARGUMENT_DIRECTION_IN_OUT : FTL_ARGUMENT_DIRECTION_OUT;
        p->pos++;
        while (peek(p)->type == TOK_IDENTIFIER) {
            token *arg_name = expect(p, TOK_IDENTIFIER);
            expect(p, TOK_COLON);
            member *arg = new_member(p, arg_name, direction, parse_typespec(p));
            arg->has_info = accept(p, TOK_ARGINFO);
            accept(p, TOK_SEMICOLON);
            member *first = find_member(&s->args, arg_name);
            if (first) report_duplicate(p, arg_name, &first->location);
            else push(p->f, &s->args, arg);
        }
        expect(p, TOK_END_VAR);
    }
    expect(p, end);
    s->crc = signature_crc(s, owner);

    int is_new;
    if (owner) {
        member *field = find_member(&owner->members, name);
        signature *method = NULL;
        for (int i = 0; i < owner->methods.count; i++)
            if (same_name(((signature *)owner->methods.items[i])->name, name)) method = owner->methods.items[i];
        if (field || method) report_duplicate(p, name, field ? &field->location : &method->location);
        is_new = !field && !method;
    } else {
        is_new = is_new_api_name(p, name);
    }
    if (!is_new) return;
    int bound = owner ? p->f->host->lookup_extern_method(p->f->host, s, &s->fn, &s->opaque)
                      : p->f->host->lookup_extern_function(p->f->host, s, &s->fn, &s->opaque);
    if (!bound) report_name(p, FTL_ERROR_EXTERN_NOT_FOUND, name);
    push(p->f, owner ? &owner->methods : &p->f->functions, s);
}

/* TYPE name : (A, B) | name : DINT (a..b) | name : type ... END_TYPE */
static void parse_type_block(parser *p)
{
    expect(p, TOK_TYPE);
    do {
        token *name = expect(p, TOK_IDENTIFIER);
        char *type_name = copy(p->f, name->text, name->length);
        type_desc *type;
        expect(p, TOK_COLON);
        if (accept(p, TOK_LPAREN)) {
            type = new_type(p, FTL_TYPE_ENUM, type_name, name);
            do push(p->f, &type->members, new_member(p, expect(p, TOK_IDENTIFIER), type->members.count, NULL));
            while (accept(p, TOK_COMMA));
            expect(p, TOK_RPAREN);
        } else {
            type_desc *base = named_type(p, expect(p, TOK_IDENTIFIER));
            if (accept(p, TOK_LPAREN)) {
                type = new_type(p, FTL_TYPE_RANGE, type_name, name);
                type->min = parse_int(p);
                expect(p, TOK_DOTDOT);
                type->max = parse_int(p);
                expect(p, TOK_RPAREN);
            } else {
                type = new_type(p, FTL_TYPE_ALIAS, type_name, name);
                type->base = base;
                type->size = base->size;
                type->align = base->align;
                type->category = base->category;
            }
        }
        accept(p, TOK_SEMICOLON);
        if (is_new_api_name(p, name)) push(p->f, &p->f->types, type);
    } while (peek(p)->type == TOK_IDENTIFIER);
    expect(p, TOK_END_TYPE);
}

/* CLASS name [EXTENDS base] VAR PUBLIC fields END_VAR and methods END_CLASS */
static void parse_class(parser *p)
{
    expect(p, TOK_CLASS);
    token *name = expect(p, TOK_IDENTIFIER);
    type_desc *c = new_type(p, FTL_TYPE_CLASS, copy(p->f, name->text, name->length), name);
    if (accept(p, TOK_EXTENDS)) {
        token *base = expect(p, TOK_IDENTIFIER);
        type_desc *base_type = find_type(p->f, base);
        if (base_type && base_type->kind == FTL_TYPE_CLASS) c->base = base_type;
        else report_name(p, FTL_ERROR_UNKNOWN_TYPE, base);
    }
    /* an instance begins with its CLASSID_, then the fields of its bases */
    int offset = c->base ? c->base->size : 4;
    c->align = c->base ? c->base->align : 4;
    c->size = offset;
    if (is_new_api_name(p, name)) {
        c->class_id = ++p->f->class_count;
        push(p->f, &p->f->types, c);
    }
    for (;;) {
        if (accept(p, TOK_VAR)) {
            expect(p, TOK_PUBLIC);
            while (peek(p)->type == TOK_IDENTIFIER) {
                token *field_name = expect(p, TOK_IDENTIFIER);
                expect(p, TOK_COLON);
                type_desc *type = parse_typespec(p);
                accept(p, TOK_SEMICOLON);
                member *first = find_member(&c->members, field_name);
                if (first) {
                    report_duplicate(p, field_name, &first->location);
                    continue;
                }
                offset = align_up(offset, type->align);
                push(p->f, &c->members, new_member(p, field_name, offset, type));
                offset += type->size;
                if (type->align > c->align) c->align = type->align;
                c->size = align_up(offset, c->align);
            }
            expect(p, TOK_END_VAR);
        } else if (peek(p)->type == TOK_METHOD) {
            parse_signature(p, TOK_END_METHOD, c);
        } else {
            break;
        }
    }
    expect(p, TOK_END_CLASS);
}

/* VAR_GLOBAL EXTERN name : type ... END_VAR */
static void parse_globals(parser *p)
{
    token *start = expect(p, TOK_VAR_GLOBAL);
    ftl_log_arg_tuple no_args[] = { {FTL_LOG_ARG_END, NULL} };
    if (!p->globals_allowed) report(p, FTL_ERROR_VAR_GLOBAL_NOT_ALLOWED, start, no_args);
    expect(p, TOK_EXTERN);
    while (peek(p)->type == TOK_IDENTIFIER) {
        token *name = expect(p, TOK_IDENTIFIER);
        expect(p, TOK_COLON);
        type_desc *type = parse_typespec(p);
        accept(p, TOK_SEMICOLON);
        if (!p->globals_allowed || !is_new_api_name(p, name)) continue;
        var *v = alloc(p->f, sizeof(var));
        v->name = copy(p->f, name->text, name->length);
        v->location = location_of(p, name);
        v->type = type;
        v->scope = FTL_SCOPE_TYPE_API;
        if (!p->f->host->lookup_extern_var(p->f->host, v->name, type, &v->storage))
            report_name(p, FTL_ERROR_EXTERN_NOT_FOUND, name);
        push(p->f, &p->f->vars, v);
    }
    expect(p, TOK_END_VAR);
}

static int is_declaration_start(int type)
{
    return type == TOK_TYPE || type == TOK_CLASS || type == TOK_FUNCTION || type == TOK_VAR_GLOBAL || type == TOK_END_OF_FILE;
}

static void parse_api(parser *p)
{
    while (peek(p)->type != TOK_END_OF_FILE) {
        volatile int start = p->pos;
        /* after a syntax error, go on at the next declaration */
        if (setjmp(p->recover)) {
            if (p->pos == start) p->pos++;
            while (!is_declaration_start(peek(p)->type)) p->pos++;
            continue;
        }
        switch (peek(p)->type) {
        case TOK_TYPE: parse_type_block(p); break;
        case TOK_CLASS: parse_class(p); break;
        case TOK_FUNCTION: parse_signature(p, TOK_END_FUNCTION, NULL); break;
        case TOK_VAR_GLOBAL: parse_globals(p); break;
        default: syntax_error(p, TOK_TYPE, peek(p));
        }
    }
}

/* ---- variable and statement sources ---- */

static int is_assignable(type_desc *source, type_desc *destination)
{
    while (destination->kind == FTL_TYPE_ALIAS) destination = destination->base;
    if (source == destination || destination->category == CAT_UNKNOWN) return 1;
    if (source->category == CAT_INT)
        return destination->kind == FTL_TYPE_RANGE || destination->category == CAT_INT || destination->category == CAT_REAL;
    return source->category == CAT_REAL && destination->category == CAT_REAL;
}

static type_desc *builtin(ftl *f, const char *name)
{
    for (int i = 0; i < BUILTIN_COUNT; i++)
        if (!strcmp(f->builtin_types[i].name, name)) return &f->builtin_types[i];
    return NULL;
}

/* an initial value: a number, a string, TRUE, FALSE or an enum value */
static void check_literal(parser *p, type_desc *destination)
{
    int negative = accept(p, TOK_MINUS);
    token *value = peek(p);
    type_desc *source;
    if (value->type == TOK_INTEGER) source = builtin(p->f, "DINT");
    else if (value->type == TOK_REAL) source = builtin(p->f, "LREAL");
    else if (value->type == TOK_STRING && !negative) source = builtin(p->f, "STRING");
    else if ((value->type == TOK_TRUE || value->type == TOK_FALSE) && !negative) source = builtin(p->f, "BOOL");
    else if (value->type == TOK_IDENTIFIER && !negative) source = find_enum_value(p->f, value);
    else syntax_error(p, TOK_INTEGER, value);
    p->pos++;
    if (!source) {
        report_name(p, FTL_ERROR_UNKNOWN_IDENTIFIER, value);
    } else if (!is_assignable(source, destination)) {
        ftl_log_arg_tuple args[] = {
            {FTL_LOG_ARG_SOURCE_TYPE, source}, {FTL_LOG_ARG_DESTINATION_TYPE, destination}, {FTL_LOG_ARG_END, NULL}
        };
        report(p, FTL_ERROR_TYPE_MISMATCH, value, args);
    }
}

/* name : type [:= literal]; ... */
static void parse_vars(parser *p)
{
    while (peek(p)->type != TOK_END_OF_FILE) {
        /* after a syntax error, go on after the next ; */
        if (setjmp(p->recover)) {
            while (peek(p)->type != TOK_END_OF_FILE && peek(p)->type != TOK_SEMICOLON) p->pos++;
            accept(p, TOK_SEMICOLON);
            continue;
        }
        token *name = expect(p, TOK_IDENTIFIER);
        expect(p, TOK_COLON);
        type_desc *type = parse_typespec(p);
        if (accept(p, TOK_ASSIGN)) check_literal(p, type);
        expect(p, TOK_SEMICOLON);
        var *first = find_var(p->f, name, p->program);
        if (first) {
            report_duplicate(p, name, &first->location);
            continue;
        }
        var *v = alloc(p->f, sizeof(var));
        v->name = copy(p->f, name->text, name->length);
        v->location = location_of(p, name);
        v->type = type;
        v->scope = p->scope;
        v->program = p->program;
        push(p->f, &p->f->vars, v);
    }
}

static int is_unchecked_keyword(const token *t)
{
    return t->type == TOK_KEYWORD && (same_name("CALL", t) || same_name("RUN", t) || same_name("KILL", t));
}

/* every identifier must name a variable in scope, an enum value, a function or a type; names after
 * a dot or after CALL, RUN and KILL, and argument names before := in a call are not checked */
static void check_statements(parser *p)
{
    int depth = 0;
    for (int i = 0; i < p->count; i++) {
        token *t = &p->tokens[i];
        if (t->type == TOK_LPAREN) depth++;
        else if (t->type == TOK_RPAREN && depth > 0) depth--;
        if (t->type != TOK_IDENTIFIER) continue;
        if (i > 0 && (p->tokens[i - 1].type == TOK_DOT || is_unchecked_keyword(&p->tokens[i - 1]))) continue;
        if (depth > 0 && p->tokens[i + 1].type == TOK_ASSIGN) continue;
        if (!find_var(p->f, t, p->program) && !find_enum_value(p->f, t) && !find_function(p->f, t) && !find_type(p->f, t))
            report_name(p, FTL_ERROR_UNKNOWN_IDENTIFIER, t);
    }
}

/* ---- exports ---- */

const char *ftl_version(void) { return FTL_VERSION; }

const char *ftl_error_str(int code)
{
    if (code < 0 || code >= (int)(sizeof(error_strings) / sizeof(error_strings[0]))) return "unknown error";
    return error_strings[code];
}

ftl *ftl_create(host *h)
{
    ftl *f = h->realloc(h, NULL, (int)sizeof(ftl));
    memset(f, 0, sizeof(ftl));
    f->host = h;
    for (int i = 0; i < BUILTIN_COUNT; i++) {
        type_desc *type = &f->builtin_types[i];
        type->kind = FTL_TYPE_BASE;
        type->name = builtins[i].name;
        type->size = type->align = builtins[i].size;
        type->category = builtins[i].category;
    }
    return f;
}

void ftl_destroy(ftl *f)
{
    while (f->blocks) {
        block *next = f->blocks->next;
        f->host->free(f->host, f->blocks);
        f->blocks = next;
    }
    f->host->free(f->host, f);
}

static int add(ftl *f, const char *name, const char *source, int scope, const char *program, int globals_allowed, int type)
{
    parser p;
    memset(&p, 0, sizeof(p));
    p.f = f;
    p.filename = copy(f, name, (int)strlen(name));
    p.scope = scope;
    p.program = program ? p.filename : NULL;
    p.globals_allowed = globals_allowed;
    lex(&p, source);
    if (type == FILETYPE_API) parse_api(&p);
    else if (type == FILETYPE_PROGRAM_STMTS) check_statements(&p);
    else parse_vars(&p);
    f->host->free(f->host, p.tokens);
    return p.status;
}

int ftl_add_api(ftl *f, const char *filename, const char *source, int has_var_global_allowed)
{
    return add(f, filename, source, FTL_SCOPE_TYPE_API, NULL, has_var_global_allowed, FILETYPE_API);
}

int ftl_add_source(ftl *f, int type, const char *name, const char *source)
{
    switch (type) {
    case FILETYPE_PROJECT_GLOBAL_VARS: return add(f, name, source, FTL_SCOPE_TYPE_PROJECT_GLOBAL, NULL, 0, type);
    case FILETYPE_PROJECT_VAR: return add(f, name, source, FTL_SCOPE_TYPE_PROJECT, NULL, 0, type);
    case FILETYPE_PROGRAM_VAR:
    case FILETYPE_PROGRAM_STMTS: return add(f, name, source, FTL_SCOPE_TYPE_PROGRAM, name, 0, type);
    default: return FTL_OK;
    }
}

int ftl_type_count(ftl *f) { return f->types.count; }
type_desc *ftl_type_get(ftl *f, int index) { return f->types.items[index]; }
int ftl_function_count(ftl *f) { return f->functions.count; }
signature *ftl_function_get(ftl *f, int index) { return f->functions.items[index]; }
int ftl_var_count(ftl *f) { return f->vars.count; }
var *ftl_var_get(ftl *f, int index) { return f->vars.items[index]; }
const char *ftl_var_get_name(var *v) { return v->name; }
type_desc *ftl_var_get_type(var *v) { return v->type; }
int ftl_getScope(var *v) { return v->scope; }

const char *ftl_type_desc_get_name(type_desc *type) { return type->name; }
int ftl_type_desc_get_kind(type_desc *type) { return type->kind; }
type_desc *ftl_type_desc_get_base(type_desc *type) { return type->base; }
int ftl_type_desc_get_min(type_desc *type) { return type->min; }
int ftl_type_desc_get_max(type_desc *type) { return type->max; }
int ftl_type_desc_get_member_count(type_desc *type) { return type->members.count; }
const char *ftl_type_desc_get_member_name(type_desc *type, int index) { return ((member *)type->members.items[index])->name; }
int ftl_type_desc_get_member_value(type_desc *type, int index) { return ((member *)type->members.items[index])->value; }
type_desc *ftl_type_desc_get_member_type(type_desc *type, int index) { return ((member *)type->members.items[index])->type; }
int ftl_type_desc_get_class_id(type_desc *type) { return type->class_id; }
int ftl_type_desc_get_method_count(type_desc *type) { return type->methods.count; }
signature *ftl_type_desc_get_method(type_desc *type, int index) { return type->methods.items[index]; }

const char *ftl_signature_get_name(signature *s) { return s->name; }
type_desc *ftl_signature_get_return_type(signature *s) { return s->return_type; }
int ftl_signature_is_do_allowed(signature *s) { return s->is_do_allowed; }
int ftl_signature_has_method_arg_info(signature *s) { return s->has_method_arg_info; }
uint32_t ftl_signature_get_crc(signature *s) { return s->crc; }
int ftl_signature_get_arg_count(signature *s) { return s->args.count; }
const char *ftl_signature_get_arg_name(signature *s, int index) { return ((member *)s->args.items[index])->name; }
type_desc *ftl_signature_get_arg_type(signature *s, int index) { return ((member *)s->args.items[index])->type; }
int ftl_signature_get_arg_direction(signature *s, int index) { return ((member *)s->args.items[index])->value; }
int ftl_signature_get_arg_has_info(signature *s, int index) { return ((member *)s->args.items[index])->has_info; }
