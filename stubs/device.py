#!/usr/bin/env python3
"""Stand-in for the stepper-motor controller board, which these machines lack.

It opens a pseudo-terminal and links its far end at the given path (default /tmp/ttyStepper),
so that the program can open that path as its COM port. It reads the frames the program writes
(FF FF, slave, length, type, register, data..., checksum) and keeps registers per slave: a
command frame stores its data and is answered with it, a request frame is answered with the
stored data (one 0 byte where nothing is stored). Answers have the same shape with header FF F5.
A frame with a wrong checksum gets no answer and is reported here. Each line of hex bytes typed
on standard input is written to the line as it is, so that a bad frame or noise can be sent.
"""
import os
import select
import sys
import tty

COMMAND = 0x03


def checksum(frame_body):
    # 255 minus the byte sum from the slave address to the last data byte.
    return (255 - sum(frame_body)) & 0xFF


def answer(slave, instruction, register, data):
    body = bytes([slave, len(data) + 3, instruction, register]) + data
    return b"\xff\xf5" + body + bytes([checksum(body)])


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/tmp/ttyStepper"
    master, slave_fd = os.openpty()
    tty.setraw(slave_fd)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave_fd), link)
    print(f"board stand-in on {link}; type hex bytes to send them", flush=True)
    registers = {}
    received = b""
    while True:
        ready, _, _ = select.select([master, sys.stdin], [], [])
        if sys.stdin in ready:
            line = sys.stdin.readline()
            if not line:
                break
            try:
                os.write(master, bytes.fromhex(line))
            except ValueError:
                print("not hex: " + line.strip(), flush=True)
        if master in ready:
            received += os.read(master, 256)
        while len(received) >= 4:
            if received[:2] != b"\xff\xff":
                received = received[1:]
                continue
            length = 4 + received[3]
            if len(received) < length:
                break
            frame, received = received[:length], received[length:]
            print("received " + frame.hex(" "), flush=True)
            if checksum(frame[2:-1]) != frame[-1]:
                print("bad checksum, no answer", flush=True)
                continue
            slave, instruction, register, data = frame[2], frame[4], frame[5], frame[6:-1]
            if instruction == COMMAND:
                registers[(slave, register)] = data
            reply = answer(slave, instruction, register, registers.get((slave, register), b"\x00"))
            os.write(master, reply)
            print("answered " + reply.hex(" "), flush=True)


if __name__ == "__main__":
    main()
