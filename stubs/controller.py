#!/usr/bin/env python3
# Stand-in for the LED lamp controller, a device these machines lack. It answers the
# program's serial protocol on a pseudo-terminal linked to the port name given on the
# command line (such as /dev/ttyUSB0), keeps four stored scenes, the current scene (the
# number after the port name, 2 when left out) and the live values in memory, and prints
# each command it receives, one a line.
import os, pty, signal, sys, tty

link = sys.argv[1]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(link):
	os.remove(link)
os.symlink(os.ttyname(slave), link)
signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))

scenes = [
	dict(R=10, G=20, B=30, W=40, T=50, A=1, O=0),
	dict(R=200, G=100, B=0, W=5, T=100, A=2, O=9),
	dict(R=0, G=0, B=255, W=128, T=25, A=30, O=2),
	dict(R=255, G=255, B=255, W=255, T=250, A=254, O=6)]
current = int(sys.argv[2]) if len(sys.argv) > 2 else 2
live = dict(scenes[0])

def reply(text):
	os.write(master, (text + "\r\n").encode())

def handle(command):
	letter, number = command[0], int(command[1:])
	if letter == "P" and number == 0:
		reply("P%d" % current)
	elif letter == "V":
		reply("V " + " ".join(key + str(value) for key, value in scenes[number].items()))
	elif letter == "S":
		scenes[number] = dict(live)
	elif letter in live:
		live[letter] = number

try:
	line = b""
	while True:
		for byte in os.read(master, 256):
			if byte == ord(" ") and not line:
				print("(wake-up)", flush=True)
				os.write(master, b" ")
			elif byte == ord("\n"):
				print(line.decode(), flush=True)
				handle(line.decode())
				line = b""
			else:
				line += bytes([byte])
finally:
	os.remove(link)
