/* Stand-in for ecr32.dll, the card terminal's Windows library: no terminal is attached here.
   It keeps the terminal's batch in memory and answers each request in the reply layouts that
   MainForm parses, computed from the request. Built as libecr32.so, which Mono loads for it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_TRANS 1000

struct trans { int trace, batch, voided; char service; char ref[17], amount[13]; };

static struct trans transactions[MAX_TRANS];
static int trans_count = 0, last_trace = 0, batch = 1, pending = 0;
static char reply[256];

static void now(char *out) /* yyMMddHHmmss */
{
    time_t t = time(NULL);
    strftime(out, 13, "%y%m%d%H%M%S", localtime(&t));
}

/* EDC layout (184), CUP layout (161) or EPS layout (126, where the code takes a leading "0"). */
static void sale_reply(char type, struct trans *tr, const char *code, const char *text)
{
    char dt[13];
    now(dt);
    if (type == '5' || type == '3')
        sprintf(reply, "%c%-16.16s%-12.12s0000000000000%-2s%-20.20s%-12s%-10s%-19s%-9s%03d%-3s%06d",
                type, tr->ref, tr->amount, code, text, dt, "", "4000000000000002", "000000001",
                tr->batch % 1000, "001", tr->trace);
    else
        sprintf(reply, "%c%-16.16s%-12.12s000000000000%-2s%-20.20s%-12s%-10s%-19s%-4s%s%-8s%-15s%06d%06d%06d%012d",
                type, tr->ref, tr->amount, code, text, dt,
                type == '0' || type == '2' ? "VISA" : "CUP",
                type == '0' || type == '2' ? "4000000000000002" : "6200000000000005", "1230",
                type == '0' || type == '2' ? "TEST CARD HOLDER       " : "",
                "00000001", "000000000000001", tr->trace, tr->batch, tr->trace, tr->trace);
}

static void void_reply(char type, int trace)
{
    for (int i = 0; i < trans_count; i++) {
        if (transactions[i].trace == trace && !transactions[i].voided) {
            transactions[i].voided = 1;
            sale_reply(type, &transactions[i], "00", "APPROVED");
            return;
        }
    }
    struct trans none = { trace, batch, 0, type, "0000000000000000", "000000000000" };
    sale_reply(type, &none, "12", "INVALID TRANSACTION");
}

static void answer(const char *req, int len)
{
    char type = req[0];
    if ((type == '0' || type == '2' || type == '5' || type == 'a' || type == 'l') && len >= 29
            && trans_count < MAX_TRANS) {
        struct trans *tr = &transactions[trans_count++];
        tr->trace = ++last_trace;
        tr->batch = batch;
        tr->voided = 0;
        tr->service = type;
        memcpy(tr->ref, req + 1, 16); tr->ref[16] = 0;
        memcpy(tr->amount, req + 17, 12); tr->amount[12] = 0;
        sale_reply(type, tr, "00", "APPROVED");
    } else if (type == '3' && len > 1) {
        void_reply(type, atoi(req + 1));
    } else if (type == 'd' && len > 8) { /* trace number, 6-character password, "a" */
        char trace[32] = "";
        snprintf(trace, sizeof trace, "%.*s", len - 8, req + 1);
        void_reply(type, atoi(trace));
    } else if (type == '@' || type == 'f') {
        sprintf(reply, "%c00%-20s0", type, "SETTLEMENT OK");
        batch++;
    } else if (type == 'g') {
        sprintf(reply, "g%06d", batch);
    } else if (type == 'j') {
        sprintf(reply, "j%06d", last_trace);
    } else if (type == '?') {
        long count = 0, sum = 0;
        for (int i = 0; i < trans_count; i++) {
            struct trans *tr = &transactions[i];
            if (tr->batch == batch && !tr->voided && (tr->service == '0' || tr->service == '5' || tr->service == 'a')) {
                count++;
                sum += atol(tr->amount);
            }
        }
        sprintf(reply, "?%03ld%012ld", count, sum);
    } else {
        strcpy(reply, "X");
    }
}

short OpenConnection(const char *port, const char *param) { return 1; }

short CloseConnection(void) { return 1; }

int SendComm(const unsigned char *buff, int length)
{
    char req[256];
    if (length > 255) length = 255;
    memcpy(req, buff, length);
    req[length] = 0;
    answer(req, length);
    pending = 2; /* a "p" first, then the reply */
    return length;
}

/* With ECR_UNPLUGGED set, the terminal's cable is out: nothing ever comes back. */
short ReceiveStatus(void) { return pending > 0 && !getenv("ECR_UNPLUGGED") ? 1 : 0; }

int ReceiveComm(char *buff)
{
    if (pending == 0) return 0;
    strcpy(buff, --pending == 1 ? "p" : reply);
    return (int)strlen(buff);
}
