# ビルド、テスト、サンプル受信（Mono の xbuild、NUnit 2.6 の nunit-console、Xvfb、socat）
build:
	xbuild /nologo /v:minimal tests/BhtYmRcv.Tests.csproj

test: build
	timeout 900 xvfb-run -a nunit-console -nologo -noshadow tests/bin/BhtYmRcv.Tests.dll

sample: build
	@sh stubs/run-sample.sh

.PHONY: build test sample
