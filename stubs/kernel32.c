/*
 * Stand-in for the one Windows kernel32.dll call the program makes (AttachConsole).
 * This machine has no Windows console: it answers 0, "no parent console to attach to",
 * which src/Program.cs already handles by keeping the standard streams it started with.
 * Built with gcc into stubs/libkernel32.so and loaded with LD_PRELOAD by ./run.sh, so that
 * Mono's kernel32.dll mapping to its own process finds the symbol.
 */
int AttachConsole(int process_id)
{
    (void)process_id;
    return 0;
}
