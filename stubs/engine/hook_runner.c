/* Stand-in for the engine's 64-bit hook runner (DormeRo_Client_Platform_Hook_Runner64.exe),
 * which the client starts with its message window and message id: on Windows it hooks the
 * windows of 64-bit programs for the client's dialog blocking. The X server gives no such hooks,
 * so it hooks nothing; like the real one it runs for as long as the client that started it.
 * Built with gcc into DormeRo_Client_Platform_Hook_Runner64 beside the client. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    pid_t client = getppid();
    /* It writes nothing, so it holds none of the client's output open. */
    fclose(stdin);
    fclose(stdout);
    fclose(stderr);
    while (getppid() == client)
        sleep(1);
    return 0;
}
