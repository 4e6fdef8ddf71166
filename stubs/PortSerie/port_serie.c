/* Stand-in for a serial port with modem lines, for tests and trials only.
 *
 * Mono's SerialPort sets DTR and RTS when it opens a port (TIOCMGET, then TIOCMSET) and fails
 * when the device refuses them. A pty refuses them ("Inappropriate ioctl for device") and this
 * machine has no other serial device to spare (no kernel modules, no CUSE): the port is served
 * here instead, through FUSE, as a file that takes the place of the port's name.
 *
 * Usage (as root, needs /dev/fuse):
 *   port_serie <port file> <pty link>
 *     <port file>  the name the service opens (e.g. COM1 in its working folder): created if
 *                  missing and mounted over. What is written to it comes out of a pty whose slave
 *                  is linked at <pty link>, what is written to that pty can be read from it, e.g.
 *                  for the panel stand-in: dotnet Centrale.dll --serial <pty link> ...
 *   Stops, unmounting the file, on SIGTERM/SIGINT or when standard input ends.
 *
 * The file answers poll like a port (readable when bytes are waiting), O_NONBLOCK reads with
 * EAGAIN, and every ioctl (termios, modem lines, flush) with success: the kernel passes no data
 * for those on a FUSE file, so their values are not kept. Bytes arriving while the port is not
 * open are dropped, and each first open starts with an empty input buffer.
 */
#define FUSE_USE_VERSION 31
#define _GNU_SOURCE
#include <fuse.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mount.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

static int maitre = -1;
static pthread_mutex_t verrou = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrivée = PTHREAD_COND_INITIALIZER;
static unsigned char tampon[65536];
static size_t nb;
static int ouvertures;
static struct fuse_pollhandle *attente;
static pthread_t principal;

static int ps_getattr(const char *chemin, struct stat *st, struct fuse_file_info *fi)
{
	if (strcmp(chemin, "/") != 0)
		return -ENOENT;
	memset(st, 0, sizeof *st);
	st->st_mode = S_IFREG | 0666;
	st->st_nlink = 1;
	return 0;
}

static int ps_open(const char *chemin, struct fuse_file_info *fi)
{
	pthread_mutex_lock(&verrou);
	if (ouvertures++ == 0)
		nb = 0;
	pthread_mutex_unlock(&verrou);
	fi->direct_io = 1;
	fi->nonseekable = 1;
	return 0;
}

static int ps_release(const char *chemin, struct fuse_file_info *fi)
{
	pthread_mutex_lock(&verrou);
	ouvertures--;
	pthread_mutex_unlock(&verrou);
	return 0;
}

static int ps_read(const char *chemin, char *buf, size_t taille, off_t pos, struct fuse_file_info *fi)
{
	pthread_mutex_lock(&verrou);
	if (nb == 0 && (fi->flags & O_NONBLOCK)) {
		pthread_mutex_unlock(&verrou);
		return -EAGAIN;
	}
	while (nb == 0)
		pthread_cond_wait(&arrivée, &verrou);
	size_t n = taille < nb ? taille : nb;
	memcpy(buf, tampon, n);
	memmove(tampon, tampon + n, nb - n);
	nb -= n;
	pthread_mutex_unlock(&verrou);
	return (int)n;
}

static int ps_write(const char *chemin, const char *buf, size_t taille, off_t pos, struct fuse_file_info *fi)
{
	size_t fait = 0;
	while (fait < taille) {
		ssize_t n = write(maitre, buf + fait, taille - fait);
		if (n < 0 && errno != EINTR)
			return -errno;
		if (n > 0)
			fait += n;
	}
	return (int)taille;
}

static int ps_truncate(const char *chemin, off_t taille, struct fuse_file_info *fi)
{
	return 0;
}

static int ps_ioctl(const char *chemin, int cmd, void *arg, struct fuse_file_info *fi, unsigned int flags, void *data)
{
	return 0;
}

static int ps_poll(const char *chemin, struct fuse_file_info *fi, struct fuse_pollhandle *ph, unsigned *revents)
{
	pthread_mutex_lock(&verrou);
	if (ph) {
		if (attente)
			fuse_pollhandle_destroy(attente);
		attente = ph;
	}
	*revents = POLLOUT | POLLWRNORM | (nb > 0 ? POLLIN | POLLRDNORM : 0);
	pthread_mutex_unlock(&verrou);
	return 0;
}

/* Bytes from the pty go to the port's input buffer and wake its readers. */
static void *relais(void *x)
{
	unsigned char buf[4096];
	for (;;) {
		ssize_t n = read(maitre, buf, sizeof buf);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			return NULL;
		pthread_mutex_lock(&verrou);
		if (ouvertures > 0) {
			if ((size_t)n > sizeof tampon - nb)
				n = sizeof tampon - nb;
			memcpy(tampon + nb, buf, n);
			nb += n;
			if (attente) {
				fuse_notify_poll(attente);
				fuse_pollhandle_destroy(attente);
				attente = NULL;
			}
			pthread_cond_broadcast(&arrivée);
		}
		pthread_mutex_unlock(&verrou);
	}
}

/* The end of standard input stops the loop as SIGTERM does. */
static void *entrée(void *x)
{
	char c;
	while (read(0, &c, 1) > 0 || errno == EINTR)
		;
	pthread_kill(principal, SIGTERM);
	return NULL;
}

static const struct fuse_operations operations = {
	.getattr = ps_getattr,
	.open = ps_open,
	.release = ps_release,
	.read = ps_read,
	.write = ps_write,
	.truncate = ps_truncate,
	.ioctl = ps_ioctl,
	.poll = ps_poll,
};

int main(int argc, char **argv)
{
	if (argc != 3) {
		fprintf(stderr, "usage: port_serie <port file> <pty link>\n");
		return 2;
	}
	const char *fichier = argv[1], *lien = argv[2];

	maitre = posix_openpt(O_RDWR | O_NOCTTY);
	if (maitre < 0 || grantpt(maitre) < 0 || unlockpt(maitre) < 0) {
		perror("pty");
		return 1;
	}
	/* The slave stays open here, raw, so that the pty lives while its user reopens it. */
	int esclave = open(ptsname(maitre), O_RDWR | O_NOCTTY);
	struct termios t;
	if (esclave < 0 || tcgetattr(esclave, &t) < 0) {
		perror(ptsname(maitre));
		return 1;
	}
	cfmakeraw(&t);
	tcsetattr(esclave, TCSANOW, &t);
	unlink(lien);
	if (symlink(ptsname(maitre), lien) < 0) {
		perror(lien);
		return 1;
	}

	/* A mount left by a run that was killed would make the file unreachable. */
	umount2(fichier, MNT_DETACH);
	int fd = open(fichier, O_CREAT | O_WRONLY, 0666);
	if (fd >= 0)
		close(fd);

	char *args[] = { argv[0], "-o", "fsname=port_serie", NULL };
	struct fuse_args fargs = FUSE_ARGS_INIT(3, args);
	struct fuse *f = fuse_new(&fargs, &operations, sizeof operations, NULL);
	if (f == NULL || fuse_mount(f, fichier) != 0) {
		fprintf(stderr, "port_serie: cannot mount %s\n", fichier);
		return 1;
	}
	fuse_set_signal_handlers(fuse_get_session(f));
	principal = pthread_self();
	pthread_t t1, t2;
	pthread_create(&t1, NULL, relais, NULL);
	pthread_create(&t2, NULL, entrée, NULL);
	printf("port %s open, other end %s -> %s\n", fichier, lien, ptsname(maitre));
	fflush(stdout);

	int r = fuse_loop_mt(f, 0);

	fuse_remove_signal_handlers(fuse_get_session(f));
	fuse_unmount(f);
	fuse_destroy(f);
	unlink(lien);
	return r == 0 ? 0 : 1;
}
