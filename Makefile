# make test: builds everything, the C stand-ins too, puts the test certificate into Mono's store
# and runs all tests under Xvfb.
STUBS = stubs/bin/libwinspool.Drv.so stubs/bin/modemlines.so
CERTIFICATE = eDriver Test Signer

test: $(STUBS) certificate
	xvfb-run -a dotnet test eDriver.slnx

build: $(STUBS)
	dotnet build eDriver.slnx

stubs/bin/libwinspool.Drv.so: stubs/winspool/winspool.c
	mkdir -p stubs/bin && gcc -shared -fPIC -O2 -Wall -o $@ $<

stubs/bin/modemlines.so: stubs/weighbridge/modemlines.c
	mkdir -p stubs/bin && gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

# A self-signed certificate with its private key in the current user's personal store (My).
certificate:
	certmgr -list -c My | grep "Subject Name: *CN=$(CERTIFICATE)$$" >/dev/null || { \
	  mkdir -p stubs/bin && \
	  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$(CERTIFICATE)" \
	    -keyout stubs/bin/test.key -out stubs/bin/test.crt && \
	  openssl pkcs12 -export -in stubs/bin/test.crt -inkey stubs/bin/test.key -out stubs/bin/test.pfx \
	    -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 && \
	  certmgr -add -c -p test My stubs/bin/test.pfx; }

.PHONY: test build certificate
