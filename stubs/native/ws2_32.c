/* Stand-in for Windows' ws2_32.dll (Winsock), built as libws2_32.so for Mono.
 * It forwards the calls RawSocket makes to this machine's sockets, translating the
 * Winsock option levels, names, the LINGER layout and error codes. */
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <unistd.h>

#define WS_SOL_SOCKET 0xffff

static int ws_error(void)
{
	switch (errno) {
	case EBADF: case ENOTSOCK: errno = 10038; break;       /* WSAENOTSOCK */
	case EAGAIN: errno = 10035; break;                     /* WSAEWOULDBLOCK */
	case EINVAL: errno = 10022; break;                     /* WSAEINVAL */
	case ENOPROTOOPT: errno = 10042; break;                /* WSAENOPROTOOPT */
	case ECONNRESET: case EPIPE: errno = 10054; break;     /* WSAECONNRESET */
	case ENOTCONN: errno = 10057; break;                   /* WSAENOTCONN */
	case ESHUTDOWN: errno = 10058; break;                  /* WSAESHUTDOWN */
	default: break;
	}
	return -1;
}

/* Maps a Winsock level and name to the native ones; returns 0 when unknown. */
static int map_option(int *level, int *name)
{
	if (*level == WS_SOL_SOCKET) {
		static const int map[][2] = {
			{0x0001, SO_DEBUG}, {0x0004, SO_REUSEADDR}, {0x0008, SO_KEEPALIVE},
			{0x0010, SO_DONTROUTE}, {0x0020, SO_BROADCAST}, {0x0080, SO_LINGER},
			{0x0100, SO_OOBINLINE}, {0x1001, SO_SNDBUF}, {0x1002, SO_RCVBUF},
			{0x1003, SO_SNDLOWAT}, {0x1004, SO_RCVLOWAT}, {0x1007, SO_ERROR},
			{0x1008, SO_TYPE}, {0x0002, SO_ACCEPTCONN}};
		for (unsigned i = 0; i < sizeof map / sizeof map[0]; i++)
			if (map[i][0] == *name) { *level = SOL_SOCKET; *name = map[i][1]; return 1; }
		return 0;
	}
	if (*level == IPPROTO_TCP)
		return *name == 1 ? (*name = TCP_NODELAY, 1) : 0;
	if (*level == IPPROTO_IP) {
		static const int map[][2] = {
			{3, IP_TOS}, {4, IP_TTL}, {9, IP_MULTICAST_IF}, {10, IP_MULTICAST_TTL},
			{11, IP_MULTICAST_LOOP}, {12, IP_ADD_MEMBERSHIP}, {13, IP_DROP_MEMBERSHIP}};
		for (unsigned i = 0; i < sizeof map / sizeof map[0]; i++)
			if (map[i][0] == *name) { *name = map[i][1]; return 1; }
		return 0;
	}
	if (*level == IPPROTO_IPV6 && (*name == 12 || *name == 13)) {
		*name = *name == 12 ? IPV6_ADD_MEMBERSHIP : IPV6_DROP_MEMBERSHIP;
		return 1;
	}
	return *level == IPPROTO_IPV6;
}

/* The exports carry the libc names (asm labels), so libc is reached through syscall, sendto
 * and recvfrom instead. */
#define sys_getsockopt(s, l, n, v, len) syscall(SYS_getsockopt, s, l, n, v, len)
#define sys_setsockopt(s, l, n, v, len) syscall(SYS_setsockopt, s, l, n, v, len)

int ws_getsockopt(long s, int level, int name, char *value, int *length) __asm__("getsockopt");
int ws_getsockopt(long s, int level, int name, char *value, int *length)
{
	if (!map_option(&level, &name)) { errno = ENOPROTOOPT; return ws_error(); }
	if (level == SOL_SOCKET && name == SO_LINGER) {
		struct linger l;
		socklen_t n = sizeof l;
		if (sys_getsockopt((int)s, level, name, &l, &n) != 0) return ws_error();
		((unsigned short *)value)[0] = (unsigned short)l.l_onoff;
		((unsigned short *)value)[1] = (unsigned short)l.l_linger;
		*length = 4;
		return 0;
	}
	socklen_t n = (socklen_t)*length;
	if (sys_getsockopt((int)s, level, name, value, &n) != 0) return ws_error();
	*length = (int)n;
	return 0;
}

int ws_setsockopt(long s, int level, int name, const char *value, int length) __asm__("setsockopt");
int ws_setsockopt(long s, int level, int name, const char *value, int length)
{
	if (!map_option(&level, &name)) { errno = ENOPROTOOPT; return ws_error(); }
	if (level == SOL_SOCKET && name == SO_LINGER) {
		struct linger l = {((const unsigned short *)value)[0], ((const unsigned short *)value)[1]};
		return sys_setsockopt((int)s, level, name, &l, sizeof l) == 0 ? 0 : ws_error();
	}
	return sys_setsockopt((int)s, level, name, value, (socklen_t)length) == 0 ? 0 : ws_error();
}

int ws_send(long s, const char *buffer, int size, int flags) __asm__("send");
int ws_send(long s, const char *buffer, int size, int flags)
{
	int n = (int)sendto((int)s, buffer, (size_t)size, flags | MSG_NOSIGNAL, NULL, 0);
	return n < 0 ? ws_error() : n;
}

int ws_recv(long s, char *buffer, int size, int flags) __asm__("recv");
int ws_recv(long s, char *buffer, int size, int flags)
{
	int n = (int)recvfrom((int)s, buffer, (size_t)size, flags, NULL, NULL);
	return n < 0 ? ws_error() : n;
}

int ws_closesocket(long s) __asm__("closesocket");
int ws_closesocket(long s)
{
	return close((int)s) == 0 ? 0 : ws_error();
}
