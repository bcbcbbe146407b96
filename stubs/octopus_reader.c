/* Stand-in for the Octopus card reader's Windows library: no reader is attached here.
   The card on the reader is a text file named by the environment variable OCTOPUS_CARD,
   holding the card number and the value left in cents; no file means no card.
   A deduct takes the value from that file for real and writes the rest back.
   Built as liboctopus_reader.so, which Mono loads for octopus_reader.dll. */
#include <stdio.h>
#include <stdlib.h>

#define NO_CARD 100032
#define INSUFFICIENT_VALUE 100024
#define READER_ERROR 100001

int InitReader(void) { return 0; }

int DeductValue(int cents, char *card_no, int *remain)
{
    const char *path = getenv("OCTOPUS_CARD");
    char number[32];
    long value;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return NO_CARD;
    int read = fscanf(f, "%31s %ld", number, &value);
    fclose(f);
    if (read != 2) return READER_ERROR;
    if (value < cents) return INSUFFICIENT_VALUE;
    value -= cents;
    f = fopen(path, "w");
    if (!f) return READER_ERROR;
    fprintf(f, "%s %ld\n", number, value);
    fclose(f);
    sprintf(card_no, "%s", number);
    *remain = (int)value;
    return 0;
}
