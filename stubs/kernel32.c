/* Stand-in for kernel32's CreateJobObjectW, which Mono lacks: no job object is made, so the program
   takes its own fallback. stubs/setup builds it and loads it with LD_PRELOAD. */
void *CreateJobObjectW(void *attributes, const void *name) { return 0; }
