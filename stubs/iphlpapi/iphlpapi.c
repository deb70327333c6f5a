/* Stand-in for Windows' iphlpapi.dll on Linux: SendARP only, built to libiphlpapi.so,
 * which Mono loads for DllImport("iphlpapi.dll") through LD_LIBRARY_PATH.
 * A datagram to the address makes the kernel resolve it; then /proc/net/arp is read
 * for a complete entry for about a second. NO_ERROR with the MAC, else ERROR_BAD_NET_NAME. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ATF_COM 0x02

static int find_arp_entry(const char *ip, unsigned char *mac)
{
    char line[256], addr[64], hw[64];
    unsigned int flags, b[6];
    int found = 0;
    FILE *f = fopen("/proc/net/arp", "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f))
        found = sscanf(line, "%63s %*s %x %63s", addr, &flags, hw) == 3 && strcmp(addr, ip) == 0 && (flags & ATF_COM)
             && sscanf(hw, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6;
    fclose(f);
    for (int i = 0; found && i < 6; i++)
        mac[i] = (unsigned char)b[i];
    return found;
}

uint32_t SendARP(uint32_t DestIP, uint32_t SrcIP, void *pMacAddr, uint32_t *PhyAddrLen)
{
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9) };
    unsigned char mac[6];
    char ip[INET_ADDRSTRLEN];
    (void)SrcIP;
    to.sin_addr.s_addr = DestIP;
    inet_ntop(AF_INET, &to.sin_addr, ip, sizeof ip);
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s >= 0) {
        sendto(s, "", 0, 0, (struct sockaddr *)&to, sizeof to);
        close(s);
    }
    for (int i = 0; i < 20; i++) {
        if (find_arp_entry(ip, mac)) {
            if (*PhyAddrLen > 6)
                *PhyAddrLen = 6;
            memcpy(pMacAddr, mac, *PhyAddrLen);
            return NO_ERROR;
        }
        usleep(50000);
    }
    return ERROR_BAD_NET_NAME;
}
