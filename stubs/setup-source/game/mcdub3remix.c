/* Stands in for the game: prints its folder, its arguments and its settings file, then runs until
   it is ended or a minute has passed. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char folder[4096], line[1024];
    FILE *settings = fopen("mcdub3remix_env.txt", "r");
    printf("Game stand-in running in %s\n", getcwd(folder, sizeof folder) ? folder : "?");
    for (int i = 1; i < argc; i++) printf("Argument: %s\n", argv[i]);
    if (settings) {
        while (fgets(line, sizeof line, settings)) printf("Setting: %s", line);
        fclose(settings);
    }
    fflush(stdout);
    sleep(60);
    return 0;
}
